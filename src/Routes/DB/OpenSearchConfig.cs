/*
 * Settings of one OpenSearch connector, whose defaults are a local HTTPS address and the client's
 * default timeouts, plus the exception the connector throws.
 */
using System;
using System.Net;

namespace TalroTix.Routes.DB;

// ----------------------------
// Config
// ----------------------------

public class OpenSearchConfig
{
    public Uri BaseUri { get; set; } = new("https://localhost:9200/");
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool IgnoreCertificateErrors { get; set; } = false;

    public TimeSpan RequestTimeout { get; set; } = OpenSearchClient.DefaultRequestTimeout;
    public TimeSpan ConnectTimeout { get; set; } = OpenSearchClient.DefaultConnectTimeout;
}

public sealed class OpenSearchConnectorException : Exception
{
    /// <summary>
    /// Set only when the server gave an HTTP answer; a non-null Status tells IsTransportFailure the
    /// server was reached.
    /// </summary>
    public HttpStatusCode? Status { get; }
    public OpenSearchConnectorException(string message, Exception? inner = null, HttpStatusCode? status = null)
        : base(message, inner) => Status = status;
}
