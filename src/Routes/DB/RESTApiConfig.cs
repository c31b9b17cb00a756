/*
 * Holds the settings of a REST API route, with defaults for SSL, a timeout of 30, a JSON content
 * type and an empty header map; it has no behavior of its own.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using TalroTix.Routes.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.LOT;
using TalroTix.Station;

namespace TalroTix.Routes.DB;

public class RESTApiConfig
{
    public string BaseUrl { get; set; }
    public bool UseSsl { get; set; } = true;
    public int RequestTimeout { get; set; } = 30;
    public string DefaultContentType { get; set; } = "application/json";
    /// <summary>
    /// Starts as an empty dictionary, so callers can add headers without first checking for null.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> DefaultHeaders { get; set; } = new();
    public string Username { get; set; }
    public string Password { get; set; }
    public bool IgnoreCertificateErrors { get; set; }

    /// <summary>
    /// Left null unless it is set.
    /// </summary>
    public TalroTix.Routes.Auth.OutboundAuthOptions OutboundAuth { get; set; }

    public string ErrorEchoFields { get; set; }
}
