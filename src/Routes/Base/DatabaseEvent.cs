/*
 * Plain configuration types with no behaviour: a DatabaseEvent describes one route event (query,
 * source and destination topics, parameters, type, schedule and ON ERROR block) and optionally
 * carries an EmailEventConfig or a RestApiEventConfig for that event.
 */
using System;
using System.Collections.Generic;

namespace TalroTix.Routes.Base;

public class DatabaseEvent
{
    /// <summary>
    /// Defaults to Both when the mapping sets no direction.
    /// </summary>
    public DirectionType Direction { get; set; } = DirectionType.Both;
    public string Name { get; set; }
    public string Query { get; set; }
    public string DestinationTopic { get; set; }
    public string SourceTopic { get; set; }
    /// <summary>
    /// Starts empty rather than null, so entries can be added without a null check.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    public EventType Type { get; set; }
    public string Schedule { get; set; }
    public EmailEventConfig EmailConfig { get; set; }
    public RestApiEventConfig RestApiConfig { get; set; }
    /// <summary>The mapping's ON ERROR block; RouteEventController.TryRunOnErrorHandler runs it when the event fails.</summary>
    public List<TalroTix.LOT.ASTNode> ErrorHandler { get; set; }
    /// <summary>The ON ERROR block compiled on its first run, kept for later failures of this event.</summary>
    public TalroTix.LOT.LOTScript CompiledOnErrorScript { get; set; }
}

public class EmailEventConfig
{
    public string TemplatePath { get; set; }
    public string Subject { get; set; }
    public string Recipient { get; set; }
    /// <summary>
    /// Starts as an empty list, so an email with no embedded resources needs no null check.
    /// </summary>
    public List<string> EmbeddedResources { get; set; } = new List<string>();
}

public class RestApiEventConfig
{
    public string Endpoint { get; set; }
    /// <summary>
    /// A new config sends GET with an application/json content type unless overridden.
    /// </summary>
    public string Method { get; set; } = "GET";
    public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    public string Body { get; set; }
    public string ContentType { get; set; } = "application/json";
    public string ReplyTopic { get; set; }
    /// <summary>
    /// Defaults to 30.
    /// </summary>
    public int ReplyTimeout { get; set; } = 30;
    public string ResponseAction { get; set; }
}
