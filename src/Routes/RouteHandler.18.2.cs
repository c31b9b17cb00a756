/*
 * Declares data types for routes next to an empty part of the static partial class RouteHandler.
 * TopicMapping is a mutable object pairing a source topic with a destination topic and endpoint,
 * and ListenerEntry is an immutable record of one listener's route, type, endpoint, state, detail,
 * start time and failed attempt count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using BACnet;
using TalroTix.BACnet;
using TalroTix.Configuration;
using TalroTix.Events;
using TalroTix.Features;
using TalroTix.LOT;
using TalroTix.Management;
using TalroTix.Routes.Actions.Lua;
using TalroTix.Routes.Base;
using TalroTix.Routes.ModBus;
using TalroTix.Routes.OT.Beckhoff;
using TalroTix.Routes.OT.Opc;
using TalroTix.Routes.Proxy;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Structural.Sparkplug;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural.Mqtt;
using TalroTix.Routes.DB;
using TalroTix.Station;
using TwinCAT.Ads;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using NModbus;
using NModbus.Serial;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using S7.Net;
using TalroTix.Routes.GW;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
}

public class TopicMapping
{
    public string Name { get; set; }
    public string SourceTopic { get; set; }
    public string DestinationTopic { get; set; }
    public string DestinationEndpoint { get; set; }
    /// <summary>
    /// Direction defaults to DirectionType.Both when not set.
    /// </summary>
    public DirectionType Direction { get; set; } = DirectionType.Both;
    /// <summary>
    /// Settings starts as an empty dictionary, so keys can be added without a null check.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new();
}

/// <summary>
/// Being a positional record, two entries are equal when all seven fields match.
/// </summary>
public sealed record ListenerEntry(
    string Route,
    string Type,
    string Endpoint,
    ListenerState State,
    string Detail,
    DateTime SinceUtc,
    int FailedAttempts);
