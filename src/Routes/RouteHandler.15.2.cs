/*
 * Checks whether a connector route can reach its device or service and returns an anonymous result
 * object with success, connectorName, connectorType, message and connection, plus responseTime for
 * ADS. Most tests find their protocol block in route.Configs by ConfigType, ignoring case, and
 * read a few settings with defaults only to echo them back. They then build a protocol adapter
 * from the matching OT client helper, block on ConnectAsync with a bounded wait, and disconnect
 * before returning success. The Modbus server and OPC UA server tests open nothing: they look up
 * the running route by name in _monitoredRoutes and report its state. Serial Modbus first asks
 * RouteEventController for a registered route so the COM port is not opened twice. Every test
 * catches exceptions and turns them into a failure result, usually with an empty connection
 * object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using TalroTix.Routes.Base;
using TalroTix.Routes.Messaging;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Structural.Response;
using TalroTix.Routes.OT;
using TalroTix.LOT;
using System.Net.Mail;
using System.Net;

namespace TalroTix.Routes
{
    /// <summary>
    /// Route Handler for the MQTT Broker.
    /// This namespace provides functionalities for handling different types of routes in the MQTT broker, including Event-Based Routes,
    /// Monitored Routes, and Action-Based Routes. It enables managing and controlling the flow of MQTT messages
    /// based on user-defined criteria.
    /// 
    /// 
    /// ## Key Features:
    /// - **Event-Based Routes:** React to client events like connection, subscription, and messages.
    /// - **Monitored Routes:** Continuously monitor topics and trigger actions based on conditions.
    /// - **Action-Based Routes:** Execute custom actions based on specific MQTT packets.
    /// - **MQTT V5 Property Support:** Read/write MQTT V5 properties for better control and flexibility.
    /// </summary>
    public static class RouteHandler
    {
        /// <summary>
        /// Concurrent dictionary to store all active monitored routes
        /// </summary>
        private static readonly ConcurrentDictionary<string, IMonitoredRoute> _monitoredRoutes = new();

        // ==================== MODBUS ====================

        private static object TestModbusConnection(RouteProvider route)
        {
            // Tests a Modbus connector in one of two modes chosen by CONNECTION_TYPE. TCP always
            // opens a fresh adapter. Every other value, for example "RTU", takes the serial
            // branch, which may answer from a running route without touching the port. Errors from
            // the config helper, the adapter constructor or a faulted connect task all reach the
            // final catch and produce a failure with an empty connection object.
            try
            {
                // Find MODBUS_CONFIG in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));
                // A missing config block counts as an ordinary failed test, not an exception, so
                // the caller gets the same result shape.
                if (config == null)
                {
                    // The connection object is empty here because no settings could be read.
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS_CONFIG not found in connector configuration.", connection = new { } };
                }

                // The default "TCP" applies only when the key is absent; ToUpper makes "tcp"
                // match. If the key holds an empty string, the value stays empty and the serial
                // branch runs.
                var connectionType = config.Settings.GetValueOrDefault("CONNECTION_TYPE", "TCP").ToUpper();

                if (connectionType == "TCP")
                {
                    // IP falls back to HOST and then to an empty string. These three strings are
                    // only echoed in the result; the adapter is built from the config that
                    // GetModbusConfig returns.
                    var ip = config.Settings.GetValueOrDefault("IP", config.Settings.GetValueOrDefault("HOST", ""));
                    var port = config.Settings.GetValueOrDefault("PORT", "502");
                    var slaveId = config.Settings.GetValueOrDefault("SLAVE_ID", "1");

                    // The adapter is created per test and named after the route. It is not stored
                    // anywhere, so it lives only for this call.
                    var modbusConfig = OT.ModbusClient.GetModbusConfig(route);
                    var adapter = new OT.ModbusAdapter(modbusConfig, route.Name);
                    var connectTask = adapter.ConnectAsync();
                    // Wait returns false after 10 seconds instead of throwing, and completed
                    // records that. A connect task that faults throws an AggregateException from
                    // Wait, which the outer catch handles.
                    var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

                    // Result is read only after completed is true, because && short-circuits, so
                    // this line never blocks. All three checks must pass: the task finished in
                    // time, it returned true, and the adapter still reports IsConnected.
                    if (completed && connectTask.Result && adapter.IsConnected)
                    {
                        // The disconnect is awaited with no timeout before the success result is
                        // built.
                        adapter.DisconnectAsync().Wait();
                        return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "MODBUS TCP connection successful.", connection = new { ip, port, slaveId } };
                    }
                    // On timeout or a false result no disconnect is issued; the failure result
                    // carries the echoed TCP settings.
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS TCP connection failed.", connection = new { ip, port, slaveId } };
                }
                else
                {
                    // Serial defaults are COM1, 9600 baud and slave 1. As in the TCP branch, they
                    // are echoed only, not passed to the adapter.
                    var comPort = config.Settings.GetValueOrDefault("COM_PORT", "COM1");
                    var baudRate = config.Settings.GetValueOrDefault("BAUD_RATE", "9600");
                    var slaveId = config.Settings.GetValueOrDefault("SLAVE_ID", "1");

                    // If the connector is currently running and connected, do NOT open a new connection.
                    // Opening a second connection to the same COM port blocks the ModbusSerialMaster.
                    var registeredRoutes = RouteEventController.GetRegisteredRoutes();
                    // The lookup is by route.Name. A route registered under that name that is not
                    // an OTRouteBase falls through to the fresh-connection test below.
                    if (registeredRoutes.TryGetValue(route.Name, out var registeredRoute))
                    {
                        // Only OTRouteBase exposes IsConnected and IsRunning, which the two
                        // results below report instead of probing the port.
                        if (registeredRoute is OTRouteBase otRoute)
                        {
                            // Simple check: if the route reports being connected, the connection is alive.
                            // Opening a second connection to the same COM port would block the serial master thread.
                            if (otRoute.IsConnected)
                            {
                                // IsRunning is reported next to the connection state, so the
                                // caller can see a route that is connected but has stopped
                                // running.
                                return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connection successful (connector is running and connected).", connection = new { comPort, baudRate, slaveId, isRunning = otRoute.IsRunning } };
                            }
                            // A registered but disconnected route fails straight away. No fresh
                            // connection is tried, because that would contend for the same COM
                            // port.
                            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connector is running but not connected. Check COM port and simulator.", connection = new { comPort, baudRate, slaveId, isRunning = otRoute.IsRunning } };
                        }
                    }

                    // Otherwise test a new connection
                    var modbusConfig = OT.ModbusClient.GetModbusConfig(route);
                    // Reached only when no OTRouteBase is registered under the route's name, so
                    // the COM port is assumed free.
                    var adapter = new OT.ModbusAdapter(modbusConfig, route.Name);
                    // Same connect-and-wait pattern as the TCP branch, with the same 10 second
                    // limit.
                    var connectTask = adapter.ConnectAsync();
                    // On timeout the connect task is not cancelled; the method simply returns a
                    // failure result.
                    var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

                    // Same three-part check as for TCP; Result is read only once the task has
                    // completed.
                    if (completed && connectTask.Result && adapter.IsConnected)
                    {
                        // The serial port is released before returning, so a connector started
                        // later can open it.
                        adapter.DisconnectAsync().Wait();
                        return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connection successful.", connection = new { comPort, baudRate, slaveId } };
                    }
                    // Failure here covers a timeout, a false connect result, or an adapter that
                    // reports not connected after connecting.
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connection failed.", connection = new { comPort, baudRate, slaveId } };
                }
            }
            catch (Exception ex)
            {
                // ex.Message alone is appended. For a faulted connect task it is the
                // AggregateException's wrapper text.
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS connection failed: " + ex.Message, connection = new { } };
            }
        }

        /// <summary>
        /// Tests a Siemens S7 connector. It needs an S7_CONFIG block and echoes IP (falling back to
        /// HOST), RACK (default "0") and SLOT (default "1"). The adapter comes from GetS7Config.
        /// Success needs ConnectAsync to finish within 10 seconds, return true, and leave
        /// IsConnected set, after which the adapter is disconnected. Any exception gives a failure
        /// with an empty connection object.
        /// </summary>
        private static object TestSiemensS7Connection(RouteProvider route)
        {
            try
            {
                // Find S7_CONFIG in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (config == null)
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "S7_CONFIG not found in connector configuration.", connection = new { } };
                }

                // Echoed values only; the adapter reads its own settings through GetS7Config.
                var ip = config.Settings.GetValueOrDefault("IP", config.Settings.GetValueOrDefault("HOST", ""));
                var rack = config.Settings.GetValueOrDefault("RACK", "0");
                var slot = config.Settings.GetValueOrDefault("SLOT", "1");

                var s7Config = OT.SiemensS7Client.GetS7Config(route);
                var adapter = new OT.SiemensS7Adapter(s7Config, route.Name);
                var connectTask = adapter.ConnectAsync();
                var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

                // Result is read only once completed is true, so it does not block past the 10
                // second wait.
                if (completed && connectTask.Result && adapter.IsConnected)
                {
                    adapter.DisconnectAsync().Wait();
                    return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "Siemens S7 connection successful.", connection = new { ip, rack, slot } };
                }
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Siemens S7 connection failed.", connection = new { ip, rack, slot } };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Siemens S7 connection failed: " + ex.Message, connection = new { } };
            }
        }

        /// <summary>
        /// Tests an EtherNet/IP connector with the same pattern as the S7 test. It needs
        /// ETHERNETIP_CONFIG and echoes IP (or HOST) and PORT, default "44818". The adapter comes
        /// from GetEIPConfig with a 10 second connect limit, and it is disconnected only after a
        /// successful connect.
        /// </summary>
        private static object TestEtherNetIPConnection(RouteProvider route)
        {
            try
            {
                // Find ETHERNETIP_CONFIG in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (config == null)
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "ETHERNETIP_CONFIG not found in connector configuration.", connection = new { } };
                }

                // An empty string is reported when neither IP nor HOST is set; the adapter still
                // gets its own view through GetEIPConfig.
                var ip = config.Settings.GetValueOrDefault("IP", config.Settings.GetValueOrDefault("HOST", ""));
                var port = config.Settings.GetValueOrDefault("PORT", "44818");

                var eipConfig = OT.EthernetIPClient.GetEIPConfig(route);
                var adapter = new OT.EthernetIPAdapter(eipConfig, route.Name);
                var connectTask = adapter.ConnectAsync();
                var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

                // All three conditions must hold; a connect that returns true but leaves
                // IsConnected false still counts as a failure.
                if (completed && connectTask.Result && adapter.IsConnected)
                {
                    adapter.DisconnectAsync().Wait();
                    return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "EtherNet/IP connection successful.", connection = new { ip, port } };
                }
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "EtherNet/IP connection failed.", connection = new { ip, port } };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "EtherNet/IP connection failed: " + ex.Message, connection = new { } };
            }
        }

        /// <summary>
        /// Tests an Allen Bradley connector without searching route.Configs here: both the adapter
        /// config and the optional probe address come from AllenBradleyClient helpers. Unlike the
        /// other tests, one result object serves both outcomes. It is built from abConfig rather
        /// than raw settings, and a failure message includes the adapter's LastConnectError.
        /// </summary>
        private static object TestAllenBradleyConnection(RouteProvider route)
        {
            try
            {
                // An exception from GetAllenBradleyConfig reaches the catch below, so an invalid
                // config reads as a failed connection.
                var abConfig = OT.AllenBradleyClient.GetAllenBradleyConfig(route);
                // Use the configured probe address, if any, to verify the connection.
                string probeTag = OT.AllenBradleyClient.GetProbeAddress(route);
                // ProbeAddress is set in the initializer, so it is in place before ConnectAsync is
                // called.
                var adapter = new OT.AllenBradleyAdapter(abConfig, route.Name) { ProbeAddress = probeTag };

                var connectTask = adapter.ConnectAsync();
                // The wait scales with the configured timeout, read as milliseconds. For example,
                // Timeout 3000 gives 3000 * 2 + 2000 = 8000 ms before completed becomes false.
                var completed = connectTask.Wait(TimeSpan.FromMilliseconds(abConfig.Timeout * 2 + 2000));
                // Short-circuiting means Result is read only after the task has finished.
                bool connected = completed && connectTask.Result && adapter.IsConnected;

                // The disconnect runs only after a successful connect; a failed or timed-out
                // attempt is left as it is.
                if (connected)
                {
                    adapter.DisconnectAsync().Wait();
                }

                // A null probe gives "EtherNet/IP session"; a probe of "N7:0" gives "tag 'N7:0'".
                // The same text goes into both the message and connection.probe.
                string probeInfo = probeTag != null ? $"tag '{probeTag}'" : "EtherNet/IP session";
                return new
                {
                    success = connected,
                    connectorName = route.Name,
                    connectorType = route.Type,
                    message = connected
                        ? $"Allen Bradley connection successful ({probeInfo})."
                        : $"Allen Bradley connection failed ({probeInfo}): " + (adapter.LastConnectError ?? "no reply"),
                    connection = new
                    {
                        ip = abConfig.IP,
                        port = abConfig.Port,
                        deviceFamily = abConfig.DeviceFamily.ToString(),
                        path = abConfig.Path,
                        probe = probeInfo
                    }
                };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Allen Bradley connection failed: " + ex.Message, connection = new { } };
            }
        }

        // ==================== OMRON FINS ====================

        private static object TestFinsConnection(RouteProvider route)
        {
            // Tests an OMRON FINS connector. It needs FINS_CONFIG and echoes IP (or HOST) and
            // PORT, default "9600". Unlike most tests here, a failed attempt also sends a
            // disconnect, bounded to 2 seconds and with its errors ignored, so a partly opened
            // adapter is asked to close before the failure result is returned.
            try
            {
                // Find FINS_CONFIG in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FINS_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (config == null)
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "FINS_CONFIG not found in connector configuration.", connection = new { } };
                }

                var ip = config.Settings.GetValueOrDefault("IP", config.Settings.GetValueOrDefault("HOST", ""));
                var port = config.Settings.GetValueOrDefault("PORT", "9600");

                var finsConfig = OT.FinsClient.GetFinsConfig(route);
                var adapter = new OT.FinsAdapter(finsConfig, route.Name);
                var connectTask = adapter.ConnectAsync();
                var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

                // Success needs the usual three conditions within the 10 second wait.
                if (completed && connectTask.Result && adapter.IsConnected)
                {
                    adapter.DisconnectAsync().Wait();
                    return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "OMRON FINS connection successful.", connection = new { ip, port } };
                }

                // The inner try keeps an exception from the cleanup disconnect, including an
                // AggregateException thrown by Wait, from replacing the plain failure result.
                try
                {
                    // The bool from Wait is ignored. If the disconnect takes longer than 2 seconds
                    // the method returns anyway and leaves it running.
                    adapter.DisconnectAsync().Wait(TimeSpan.FromSeconds(2));
                }
                catch
                {
                }

                // Reached on timeout, a false connect result, or an adapter that is not connected,
                // after the cleanup attempt.
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OMRON FINS connection failed.", connection = new { ip, port } };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OMRON FINS connection failed: " + ex.Message, connection = new { } };
            }
        }

        // ==================== MODBUS SERVER ====================

        private static object TestModbusServerConnection(RouteProvider route)
        {
            // Tests a Modbus server connector by inspecting the running route instead of
            // connecting to it. The route counts as listening only when its Status.ConnectionState
            // is Connected. If no ModbusServerRoute is stored under the route's name, the result
            // says the connector is not initialized.
            try
            {
                // The server config is read before the lookup, so a config error reaches the catch
                // and the configured Port is available for the not-initialized result.
                var serverConfig = OT.ModbusClient.GetModbusServerConfig(route);

                // The server runs as a monitored route; report its listening state
                if (_monitoredRoutes.TryGetValue(route.Name, out var monitoredRoute))
                {
                    if (monitoredRoute is ModbusServerRoute serverRoute)
                    {
                        // Any state other than Connected counts as not listening, and the message
                        // then points at bind errors in the logs.
                        bool listening = serverRoute.Status.ConnectionState == RouteConnectionState.Connected;
                        return new
                        {
                            success = listening,
                            connectorName = route.Name,
                            connectorType = route.Type,
                            message = listening
                                ? "Modbus server is listening at " + serverRoute.EndpointSummary + "."
                                : "Modbus server is not listening (check logs for bind errors, e.g. port in use).",
                            connection = new
                            {
                                endpoint = serverRoute.EndpointSummary,
                                port = serverConfig.Port,
                                slaveId = serverConfig.SlaveId,
                                connectionCount = serverRoute.ConnectionCount
                            }
                        };
                    }
                }

                // Covers both a missing entry and an entry of another route type under the same
                // name.
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Modbus server connector is not initialized.", connection = new { port = serverConfig.Port } };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Modbus server connection test failed: " + ex.Message, connection = new { } };
            }
        }

        // ==================== OPC UA SERVER ====================

        private static object TestOpcUaServerConnection(RouteProvider route)
        {
            // Tests an OPC UA server connector in the same way as the Modbus server test. It reads
            // the server config first, then looks up an OpcUaServerRoute by name in
            // _monitoredRoutes, and reports listening when its ConnectionState is Connected, along
            // with EndpointUrl and SessionCount.
            try
            {
                var serverConfig = OT.OpcUaClient.GetOpcUaServerConfig(route);

                // The server runs as a monitored route; report its listening state
                if (_monitoredRoutes.TryGetValue(route.Name, out var monitoredRoute))
                {
                    if (monitoredRoute is OpcUaServerRoute serverRoute)
                    {
                        // Only the Connected state counts as listening. Any other state gives a
                        // failure whose message points at bind or certificate errors.
                        bool listening = serverRoute.Status.ConnectionState == RouteConnectionState.Connected;
                        return new
                        {
                            success = listening,
                            connectorName = route.Name,
                            connectorType = route.Type,
                            message = listening
                                ? "OPC UA server is listening at " + serverRoute.EndpointUrl + "."
                                : "OPC UA server is not listening (check logs for bind/certificate errors).",
                            connection = new
                            {
                                endpointUrl = serverRoute.EndpointUrl,
                                port = serverConfig.ServerPort,
                                sessionCount = serverRoute.SessionCount
                            }
                        };
                    }
                }

                // The configured ServerPort is reported even though no running server route was
                // found.
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OPC UA server connector is not initialized.", connection = new { port = serverConfig.ServerPort } };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OPC UA server connection test failed: " + ex.Message, connection = new { } };
            }
        }

        // ==================== OPC UA ====================

        private static object TestOpcUaConnection(RouteProvider route)
        {
            // Tests an OPC UA client connector. Either OPCUA_CONFIG or OPC_UA_CONFIG is accepted,
            // ignoring case, and the first block that matches either name wins. Endpoint URL,
            // AUTH_MODE (default "Anonymous") and USER are echoed. The connect wait is 15 seconds,
            // longer than the 10 used by most other tests.
            try
            {
                // Find OPCUA_CONFIG (or OPC_UA_CONFIG) in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) || c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (config == null)
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OPCUA_CONFIG not found in connector configuration.", connection = new { } };
                }

                var endpointUrl = config.Settings.GetValueOrDefault("ENDPOINT_URL", "");
                var authMode = config.Settings.GetValueOrDefault("AUTH_MODE", "Anonymous");
                var user = config.Settings.GetValueOrDefault("USER", "");

                // The adapter is built from GetOpcUaConfig, not from the three strings above,
                // which are only reported.
                var opcUaConfig = OT.OpcUaClient.GetOpcUaConfig(route);
                var adapter = new OT.OpcUaAdapter(opcUaConfig, route.Name);
                var connectTask = adapter.ConnectAsync();
                // On timeout completed is false and a failure is returned without a disconnect.
                var completed = connectTask.Wait(TimeSpan.FromSeconds(15));

                if (completed && connectTask.Result && adapter.IsConnected)
                {
                    adapter.DisconnectAsync().Wait();
                    return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "OPC UA connection successful.", connection = new { endpointUrl, authMode, user } };
                }
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OPC UA connection failed.", connection = new { endpointUrl, authMode, user } };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OPC UA connection failed: " + ex.Message, connection = new { } };
            }
        }

        // ==================== ADS ====================

        private static object TestAdsConnection(RouteProvider route)
        {
            // The stopwatch starts before the config lookup, so responseTime covers validation as
            // well as connecting. The missing-config result reports a fixed 0.0 instead.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Find ADS_CONFIG in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("ADS_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (config == null)
                {
                    return new
                    {
                        success = false,
                        connectorName = route.Name,
                        connectorType = route.Type,
                        message = "ADS_CONFIG not found in connector configuration.",
                        connection = new { },
                        responseTime = 0.0
                    };
                }

                // TARGET_NET_ID and TARGET_IP have no usable defaults, and the checks below reject
                // them when empty. TARGET_PORT defaults to "851".
                var targetNetId = config.Settings.GetValueOrDefault("TARGET_NET_ID", "");
                var targetIp = config.Settings.GetValueOrDefault("TARGET_IP", "");
                var targetPort = config.Settings.GetValueOrDefault("TARGET_PORT", "851");

                // Validate required fields
                if (string.IsNullOrEmpty(targetNetId))
                {
                    // Validation failures report the elapsed time so far, which is normally close
                    // to zero.
                    return new
                    {
                        success = false,
                        connectorName = route.Name,
                        connectorType = route.Type,
                        message = "TARGET_NET_ID is required in ADS_CONFIG.",
                        connection = new { },
                        responseTime = stopwatch.Elapsed.TotalMilliseconds
                    };
                }

                if (string.IsNullOrEmpty(targetIp))
                {
                    return new
                    {
                        success = false,
                        connectorName = route.Name,
                        connectorType = route.Type,
                        message = "TARGET_IP is required in ADS_CONFIG.",
                        connection = new { },
                        responseTime = stopwatch.Elapsed.TotalMilliseconds
                    };
                }

                // Reached only when both required fields are non-empty; the adapter still builds
                // its config through GetAdsConfig.
                var adsConfig = OT.AdsClient.GetAdsConfig(route);
                var adapter = new OT.AdsAdapter(adsConfig, route.Name);
                var connectTask = adapter.ConnectAsync();
                // Wait returns false after 10 seconds instead of throwing, so a plain timeout ends
                // in the failure result below rather than in the TimeoutException catch.
                var completed = connectTask.Wait(TimeSpan.FromSeconds(10));
                // Stopping here leaves the disconnect out of responseTime; a connect that times
                // out reports about 10000 ms.
                stopwatch.Stop();

                if (completed && connectTask.Result && adapter.IsConnected)
                {
                    // The disconnect runs before the result is built, so the FormatException from
                    // int.Parse below can occur only after the adapter has been disconnected.
                    adapter.DisconnectAsync().Wait();
                    // int.Parse(targetPort) is evaluated inside the result; a non-numeric
                    // TARGET_PORT throws FormatException, which the general catch reports.
                    return new
                    {
                        success = true,
                        connectorName = route.Name,
                        connectorType = route.Type,
                        message = "ADS connection successful.",
                        connection = new
                        {
                            targetNetId,
                            targetIp,
                            targetPort = int.Parse(targetPort)
                        },
                        responseTime = stopwatch.Elapsed.TotalMilliseconds
                    };
                }

                // Also reached when the connect finished in time but returned false or left
                // IsConnected false.
                return new
                {
                    success = false,
                    connectorName = route.Name,
                    connectorType = route.Type,
                    message = "ADS connection failed. Could not establish connection to target PLC.",
                    connection = new
                    {
                        targetNetId,
                        targetIp,
                        targetPort = int.Parse(targetPort)
                    },
                    responseTime = stopwatch.Elapsed.TotalMilliseconds
                };
            }
            catch (TimeoutException)
            {
                // Stop is repeated because the exception may have been thrown before the stopwatch
                // stopped at the connect step; stopping a stopped Stopwatch has no effect.
                stopwatch.Stop();
                return new
                {
                    success = false,
                    connectorName = route.Name,
                    connectorType = route.Type,
                    message = "ADS connection timeout. Target PLC did not respond within 10 seconds.",
                    connection = new { },
                    responseTime = stopwatch.Elapsed.TotalMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Same reason for stopping again as in the timeout catch.
                stopwatch.Stop();
                // The raw message is replaced by a friendlier one when it contains certain words.
                // The checks are case-sensitive and run in order, and the first match wins.
                string errorMsg = ex.Message;

                // Provide more specific error messages
                if (errorMsg.Contains("route") || errorMsg.Contains("Route"))
                {
                    // For example, "Route timeout" matches this first check, so the timeout text
                    // below is never used for it.
                    errorMsg = "ADS route not configured on target or local system. Please check AMS route configuration.";
                }
                else if (errorMsg.Contains("1861") || errorMsg.Contains("port"))
                {
                    // For example, "Target port unreachable" matches the "port" substring and gets
                    // the service-not-responding text.
                    errorMsg = "ADS service not responding. Verify TwinCAT is running on target and port is correct.";
                }
                else if (errorMsg.Contains("timeout") || errorMsg.Contains("Timeout"))
                {
                    // Only messages that matched neither earlier check get here; anything else
                    // keeps its original text.
                    errorMsg = "Connection timeout. Check network connectivity and target IP address.";
                }

                return new
                {
                    success = false,
                    connectorName = route.Name,
                    connectorType = route.Type,
                    message = "ADS connection test failed: " + errorMsg,
                    connection = new { },
                    responseTime = stopwatch.Elapsed.TotalMilliseconds
                };
            }
        }

        // ==================== REST API ====================

        private static object TestRestApiConnection(RouteProvider route)
        {
            // Tests a REST API connector by sending one GET to BASE_ADDRESS. success follows
            // IsSuccessStatusCode, so any 2xx status passes. Other statuses are reported, not
            // thrown, while network errors and timeouts reach the catch.
            try
            {
                // Find REST_API_CONFIG in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (config == null)
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "REST_API_CONFIG not found in connector configuration.", connection = new { } };
                }

                var baseAddress = config.Settings.GetValueOrDefault("BASE_ADDRESS", "");
                var username = config.Settings.GetValueOrDefault("USERNAME", "");
                // bool.Parse accepts only "true" or "false", ignoring case. Any other value throws
                // FormatException, which is reported as a connection failure.
                bool ignoreCert = bool.Parse(config.Settings.GetValueOrDefault("IGNORE_CERT_ERRORS", "false"));

                // The address is checked only after the flag has been parsed, so an invalid flag
                // is reported even when the address is missing.
                if (string.IsNullOrEmpty(baseAddress))
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "BASE_ADDRESS not configured.", connection = new { } };
                }

                var handler = new HttpClientHandler();
                if (ignoreCert)
                {
                    handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
                }

                // Disposing the HttpClient at the end of the method also disposes the handler it
                // was constructed with.
                using var client = new HttpClient(handler);
                // When the 10 second timeout fires, GetAsync faults and .Result throws an
                // AggregateException, whose message ends up in the failure result.
                client.Timeout = TimeSpan.FromSeconds(10);

                // .Result blocks the calling thread until the response arrives. A 404 produces
                // "REST API returned error. Status: 404 NotFound" and statusCode 404.
                var response = client.GetAsync(baseAddress).Result;
                return new
                {
                    success = response.IsSuccessStatusCode,
                    connectorName = route.Name,
                    connectorType = route.Type,
                    message = response.IsSuccessStatusCode ? $"REST API connection successful. Status: {(int)response.StatusCode} {response.StatusCode}" : $"REST API returned error. Status: {(int)response.StatusCode} {response.StatusCode}",
                    connection = new { baseAddress, username, statusCode = (int)response.StatusCode }
                };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "REST API connection failed: " + ex.Message, connection = new { } };
            }
        }

        // ==================== EMAIL ====================

        private static object TestEmailConnection(RouteProvider route)
        {
            // Validates SMTP settings without contacting the server. success is true whenever PORT
            // parses as an int, USE_TLS parses as a bool and the SmtpClient can be built with
            // those values. A parse or construction error becomes a failure. PASSWORD is used for
            // the credentials but is not echoed in the result.
            try
            {
                // Find SMTP_CONFIG in route settings (stored in Configs)
                var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SMTP_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (config == null)
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "SMTP_CONFIG not found in connector configuration.", connection = new { } };
                }

                var host = config.Settings.GetValueOrDefault("HOST", "");
                // A non-numeric PORT, for example "abc", throws FormatException here and the
                // result is a failure with an empty connection object.
                var port = int.Parse(config.Settings.GetValueOrDefault("PORT", "587"));
                var username = config.Settings.GetValueOrDefault("USERNAME", "");
                var password = config.Settings.GetValueOrDefault("PASSWORD", "");
                // The default "true" enables TLS when the key is absent. Any value other than true
                // or false throws, as with the port.
                bool useTls = bool.Parse(config.Settings.GetValueOrDefault("USE_TLS", "true"));

                // The client is disposed when the method returns; nothing is sent and no
                // connection is opened.
                using var client = new SmtpClient(host, port);
                client.EnableSsl = useTls;
                client.Credentials = new NetworkCredential(username, password);
                client.Timeout = 10000;

                // Only validate the configuration, don't send email
                return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "Email (SMTP) configuration appears valid. Full test requires sending an email.", connection = new { host, port, username, useTls } };
            }
            catch (Exception ex)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Email (SMTP) connection failed: " + ex.Message, connection = new { } };
            }
        }

        // ==================== MQTT_SELF (in-broker dataflow test) ====================

        /// <summary>
        /// Builds the MQTT config the MQTT_SELF test connector uses to connect to the
        /// local broker on its configured port (1883 if none is configured).
        /// </summary>
        private static MqttConfig CreateLocalBrokerMqttConfigForTest()
        {
            // The port is taken from the broker's own MQTT config; a null MQTTConfig gives 1883.
            int port = MQTT.Config.MQTTConfig?.Port ?? 1883;
            // Each call returns a new config with the same fixed ClientId "selfBroker", so clients
            // created from it at the same time share that id.
            return new MqttConfig
            {
                BrokerAddress = "127.0.0.1",
                BrokerPort = port,
                ClientId = "selfBroker",
                UseTls = false,
                Self = false
            };
        }
    }
}
