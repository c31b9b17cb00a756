/*
 * Runs the connection Test for each kind of connector and returns an anonymous object whose common
 * fields are success, connectorName, connectorType, message and details. Kafka is probed with a
 * one-shot client connect against the topics its mappings consume. SQL Server, CrateDB, MongoDB,
 * Snowflake and OpenSearch reuse the client already registered under the route name and pass its
 * probe task through AwaitConnectionProbe, so the wait is bounded. Modbus, S7, EtherNet/IP, FINS
 * and Allen-Bradley build a throwaway adapter from the route config, connect with a bounded wait
 * and then disconnect. The Modbus and OPC UA server tests only read the state of the running route
 * from _monitoredRoutes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using Confluent.Kafka;
using Npgsql;
using MongoDB.Bson;
using Microsoft.Data.SqlClient;
using TalroTix.LOT;
using Coravel;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.OT;
using TalroTix.Routes.Streaming;


namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Tests the configuration for Kafka STREAM connectors.
    /// </summary>
    private static object TestKafkaConnection(RouteProvider route)
    {
        // Declared outside the try so that the second catch block can still put the broker, group
        // and security settings into its failure details.
        KafkaConfig config;
        try
        {
            // A config that cannot be built ends the test at once; details is null because no
            // broker information exists to report.
            config = GetKafkaConfig(route);
        }
        catch (Exception ex)
        {
            // The cast gives the anonymous type's details property the type object, so null is a
            // legal value.
            return new
            {
                success = false,
                connectorName = route.Name,
                connectorType = route.Type,
                message = ex.Message,
                details = (object)null
            };
        }

        try
        {
            // Probe every topic the connector is wired to so a naming conflict in any
            // mapping is surfaced here rather than blowing up mid-stream.
            var subscribedTopics = route.Mappings
                .Select(m => ResolveKafkaEventSettings(m))
                .Where(r => r.IsValid && r.IsConsume)
                .Select(r => r.SourceTopic)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The probe itself is given 10 seconds and the topic list, so a topic or group
            // conflict can be reported along with plain reachability.
            var probeTask = KafkaClient.TryConnectOnceAsync(
                config, TimeSpan.FromSeconds(10), subscribedTopics);
            // Waits up to 20 seconds, twice the probe's own timeout, so the probe normally
            // finishes first. A faulted probe throws here and ends up in the catch block below.
            probeTask.Wait(TimeSpan.FromSeconds(20));
            var probe = probeTask.Result;
            // probe.ok covers only whether the broker connection worked. A conflict found on a
            // reachable broker is handled separately below, so a reachable broker with a bad topic
            // still counts as a success.
            var success = probe.ok;

            // Broker reachable but a topic/group conflict - surface that rather than
            // reporting a clean success the stream could never achieve.
            var conflictDetected = success &&
                KafkaConnectionDiagnostics.IsOperationalIssue(probe.userMessage);

            // The status is worked out like this: a failed probe gives "Red", success with a
            // conflict message gives "Yellow", and success without one gives "Green". The
            // subscribedTopics list is returned so the user can see which topics were checked.
            return new
            {
                success,
                conflictDetected,
                status = !success ? "Red" : conflictDetected ? "Yellow" : "Green",
                connectorName = route.Name,
                connectorType = route.Type,
                message = probe.userMessage,
                details = new
                {
                    brokerAddress = config.BrokerAddress,
                    groupId = config.GroupId,
                    securityProtocol = config.SecurityProtocol,
                    saslMechanism = string.IsNullOrWhiteSpace(config.SaslMechanism) ? null : config.SaslMechanism,
                    subscribedTopics
                }
            };
        }
        catch (Exception ex)
        {
            // The config was built without error before the probe ran, so its broker details are
            // available here for the diagnostic text and the details object.
            var message = KafkaConnectionDiagnostics.FormatFailure(config, ex.Message);
            return new
            {
                success = false,
                connectorName = route.Name,
                connectorType = route.Type,
                message,
                details = new
                {
                    brokerAddress = config.BrokerAddress,
                    groupId = config.GroupId,
                    securityProtocol = config.SecurityProtocol,
                    saslMechanism = string.IsNullOrWhiteSpace(config.SaslMechanism) ? null : config.SaslMechanism
                }
            };
        }
    }

    /// <summary>
    /// Waits on a connection probe, mapping a timeout or a faulted task to an explicit
    /// failure tuple rather than throwing - a slow or unreachable host must not stall the
    /// Test button past the 10s route-test watchdog.
    /// </summary>
    internal static (bool success, string message) AwaitConnectionProbe(
        Task<(bool success, string message)> probe, TimeSpan timeout, string label)
    {
        // Only AggregateException is caught. That covers the ways Task.Wait and Task.Result report
        // a faulted or cancelled task.
        try
        {
            // Wait returns false when the timeout runs out and the task is still going; the task
            // is left running in the background.
            if (!probe.Wait(timeout))
            {
                // The seconds are truncated toward zero for the message. For example, with label
                // "Database" and a 10 s timeout the text is "Database connection test timed out
                // after 10 seconds", and a 2.5 s timeout would show as 2.
                return (false, $"{label} connection test timed out after {(int)timeout.TotalSeconds} seconds.");
            }

            // The task has already finished, so Result returns the probe's own tuple without
            // blocking.
            return probe.Result;
        }
        catch (AggregateException ex)
        {
            // GetBaseException unwraps nested aggregates to the innermost exception, so the user
            // sees the real connect error instead of the generic aggregate text.
            return (false, ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Tests the configuration for SQL Server STREAM connectors.
    /// </summary>
    private static object TestDatabaseConnection(RouteProvider route)
    {
        try
        {
            // Config types are matched without regard to case, and only the first SQL_CONFIG entry
            // is used.
            var sqlConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (sqlConfig == null)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "SQL_CONFIG not found in connector configuration.", details = new { } };
            }

            // SERVER takes precedence over HOST. If both are missing the host shown is an empty
            // string. These values are used only for the details shown to the user; the probe
            // itself uses the registered client.
            var host = sqlConfig.Settings.GetValueOrDefault("SERVER", sqlConfig.Settings.GetValueOrDefault("HOST", ""));
            var port = sqlConfig.Settings.GetValueOrDefault("PORT", "");
            var database = sqlConfig.Settings.GetValueOrDefault("DATABASE", "");
            var username = sqlConfig.Settings.GetValueOrDefault("USERNAME", "");

            // The test reuses the client created when the connector was initialized. It works only
            // if the route is registered under its name and that entry is a SQLClient.
            if (_storableRoutes.TryGetValue(route.Name, out var storableRoute) && storableRoute is SQLClient sqlClient)
            {
                // Bounded test: SqlConnection ignores its own Connect Timeout when the target
                // host is unreachable, which would otherwise stall this Test for the full socket wait.
                var probe = AwaitConnectionProbe(
                    sqlClient.TestConnectionWithMessageAsync(), TimeSpan.FromSeconds(10), "Database");
                // The probe's message is passed through as it is, including the timeout text from
                // AwaitConnectionProbe.
                return new { success = probe.success, connectorName = route.Name, connectorType = route.Type, message = probe.message, details = new { host, port, database, username } };
            }

            // The route was never initialized, or its registered entry is of another type, so
            // there is no client to probe. The configured values are still shown.
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Connector not initialized or SQL client not available.", details = new { host, port, database, username } };
        }
        catch (Exception ex)
        {
            // Catches exceptions from reading the config, such as a null Settings dictionary. The
            // details object is empty because the values may not have been read.
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"Database connection failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for CrateDB STREAM connectors.
    /// </summary>
    private static object TestCrateDBConnection(RouteProvider route)
    {
        // The pattern check fails both when no entry exists for the route name and when the entry
        // is not a CrateDBHandler.
        if (!_storableRoutes.TryGetValue(route.Name, out var storableRoute) || storableRoute is not CrateDBHandler handler)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Connector not initialized or CrateDB client not available.", details = new { } };
        }

        // There is no surrounding try/catch here. A failed or timed-out probe task comes back from
        // AwaitConnectionProbe as a false tuple.
        var probe = AwaitConnectionProbe(
            handler.TestConnectionWithMessageAsync(), TimeSpan.FromSeconds(10), "CrateDB");
        // The details come from the handler's own config, not from the route settings, so they
        // show what the running client actually uses.
        return new { success = probe.success, connectorName = route.Name, connectorType = route.Type, message = probe.message, details = new { host = handler.Config.Host, port = handler.Config.Port, database = handler.Config.DataBase, username = handler.Config.Username } };
    }

    /// <summary>
    /// Tests the configuration for MongoDB STREAM connectors.
    /// </summary>
    private static object TestMongoDBConnection(RouteProvider route)
    {
        try
        {
            var mongoDbConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mongoDbConfig == null)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MONGODB_CONFIG not found in connector configuration.", details = new { } };
            }

            // Both values pass through GetResolvedSetting and are forced to an empty string when
            // null, so DescribeEndpoint and the details never receive null.
            var database = GetResolvedSetting(mongoDbConfig.Settings, "DATABASE", "") ?? "";
            var connectionString = GetResolvedSetting(mongoDbConfig.Settings, "CONNECTION_STRING", "") ?? "";
            // The full connection string is not placed in details. Only this derived endpoint
            // description is shown as host.
            var host = MongoDBClient.DescribeEndpoint(connectionString);

            // As with SQL Server, only an existing registered MongoDBClient can be probed; nothing
            // new is created for the test.
            if (_storableRoutes.TryGetValue(route.Name, out var storableRoute) && storableRoute is MongoDBClient mongoDbClient)
            {
                var probe = AwaitConnectionProbe(
                    mongoDbClient.TestConnectionAsync(), TimeSpan.FromSeconds(10), "MongoDB");
                return new { success = probe.success, connectorName = route.Name, connectorType = route.Type, message = probe.message, details = new { database, host } };
            }

            // This branch runs when no client is registered under the name. The endpoint is not
            // shown, only the database name.
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Connector not initialized or MongoDB client not available.", details = new { database } };
        }
        catch (Exception ex)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"MongoDB connection failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for Snowflake STREAM connectors.
    /// </summary>
    private static object TestSnowflakeConnection(RouteProvider route)
    {
        try
        {
            var snowflakeConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SNOWFLAKE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (snowflakeConfig == null)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "SNOWFLAKE_CONFIG not found in connector configuration.", details = new { } };
            }

            // The values are resolved the same way as for MongoDB, but without the null fallback.
            var connectionString = GetResolvedSetting(snowflakeConfig.Settings, "CONNECTION_STRING", "");
            var database = GetResolvedSetting(snowflakeConfig.Settings, "DATABASE", "");
            var schema = GetResolvedSetting(snowflakeConfig.Settings, "SCHEMA", "");

            if (_storableRoutes.TryGetValue(route.Name, out var storableRoute) && storableRoute is SnowflakeClient snowflakeClient)
            {
                // Snowflake gets a 30 second bound, three times the other database probes, and the
                // tuple is split straight into success and message.
                var (success, message) = AwaitConnectionProbe(
                    snowflakeClient.TestConnectionAsync(), TimeSpan.FromSeconds(30), "Snowflake");

                // The connection string is cut to its first 50 characters plus "..." when it is
                // longer. For example, an 80 character string shows 50 characters and then the
                // ellipsis, while a 40 character string is shown whole.
                return new { success, connectorName = route.Name, connectorType = route.Type, message, details = new { database, schema, host = connectionString.Length > 50 ? connectionString.Substring(0, 50) + "..." : connectionString } };
            }

            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Connector not initialized or Snowflake client not available.", details = new { database, schema } };
        }
        catch (Exception ex)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"Snowflake connection failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for OpenSearch STREAM connectors.
    /// </summary>
    private static object TestOpenSearchConnection(RouteProvider route)
    {
        // OpenSearch clients are kept in their own dictionary, _openSearchConnections, not in
        // _storableRoutes, and are looked up by route name.
        if (!_openSearchConnections.TryGetValue(route.Name, out var client))
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Connector not initialized or OpenSearch client not available.", details = new { } };
        }

        var probe = AwaitConnectionProbe(
            client.TestConnectionAsync(), TimeSpan.FromSeconds(10), "OpenSearch");
        // The client's Endpoint is reported as the URL, whatever the outcome of the probe.
        return new { success = probe.success, connectorName = route.Name, connectorType = route.Type, message = probe.message, details = new { url = client.Endpoint } };
    }

    /// <summary>
    /// Tests the configuration for Modbus STREAM connectors.
    /// Supports both TCP and Serial (RTU/ASCII) connections.
    /// </summary>
    private static object TestModbusConnection(RouteProvider route)
    {
        try
        {
            // A missing MODBUS_CONFIG ends the test before any connection type is read.
            var modbusConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (modbusConfig == null)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS_CONFIG not found in connector configuration.", details = new { } };
            }

            // The value is upper-cased, so "tcp" also selects the TCP branch. A missing setting
            // defaults to TCP, and any other value, such as "RTU", takes the serial branch.
            var connectionType = modbusConfig.Settings.GetValueOrDefault("CONNECTION_TYPE", "TCP").ToUpper();

            // Test TCP connection
            if (connectionType == "TCP")
            {
                // IP takes precedence over HOST. These strings are used only for display; the
                // adapter reads its own settings from the config built below.
                var host = modbusConfig.Settings.GetValueOrDefault("IP", modbusConfig.Settings.GetValueOrDefault("HOST", ""));
                var port = modbusConfig.Settings.GetValueOrDefault("PORT", "502");
                var slaveId = modbusConfig.Settings.GetValueOrDefault("SLAVE_ID", "1");

                // Get config with correct settings - RouteConfig already has IP/HOST properly set
                var config = ModbusClient.GetModbusConfig(route);
                // A new adapter is created for this test, separate from any running connector
                // instance.
                var adapter = new ModbusAdapter(config, route.Name);

                var connectTask = adapter.ConnectAsync();
                // A connect still running after 10s counts as a failure.
                var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

                // The conditions are checked left to right, so Result is read only once the task
                // has finished and cannot block. All three must hold: the task finished within 10
                // s, it returned true, and the adapter reports that it is connected.
                if (completed && connectTask.Result && adapter.IsConnected)
                {
                    // The connection is closed after a successful test, so the test does not leave
                    // a socket open.
                    adapter.DisconnectAsync().Wait();
                    return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "MODBUS TCP connection successful.", details = new { host, port, slaveId } };
                }
                else
                {
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS TCP connection failed.", details = new { host, port, slaveId } };
                }
            }
            else
            {
                // Serial connection
                var comPort = modbusConfig.Settings.GetValueOrDefault("COM_PORT", "COM1");
                // The defaults COM1, 9600 and slave 1 apply only to the values shown in details.
                var baudRate = modbusConfig.Settings.GetValueOrDefault("BAUD_RATE", "9600");
                var slaveId = modbusConfig.Settings.GetValueOrDefault("SLAVE_ID", "1");

                // Check if connector is already running/registered (connected)
                // If already running, test based on its existing state instead of opening a new connection
                var registeredRoutes = RouteEventController.GetRegisteredRoutes();
                // A serial COM port can usually be opened by only one owner at a time, so a
                // connector that is already running is judged by its live state instead of opening
                // the port a second time.
                if (registeredRoutes.TryGetValue(route.Name, out var existingRoute))
                {
                    // A registered route that is not an OTRouteBase falls through to the test
                    // connection below.
                    if (existingRoute is OTRouteBase otRoute)
                    {
                        // Check if connector is currently connected
                        if (otRoute.IsConnected)
                        {
                            return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connection successful (connector is running and connected).", details = new { comPort, baudRate, slaveId, connectorStatus = otRoute.IsRunning } };
                        }
                        else
                        {
                            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connector is running but not connected. Check COM port and simulator.", details = new { comPort, baudRate, slaveId, connectorStatus = otRoute.IsRunning } };
                        }
                    }
                }

                // Connector not running - perform quick test connection
                // Note: This may cause brief port lock, but the test connection is disposed immediately
                // Get config with correct settings - RouteConfig already has COM_PORT/BAUD_RATE properly set
                var config = ModbusClient.GetModbusConfig(route);
                // This adapter opens the COM port itself and releases it through
                // DisconnectAsync on both the success and the failure branch.
                var testHandler = new ModbusAdapter(config, route.Name);

                var connectTask = testHandler.ConnectAsync();
                // The same 10 second bound as the TCP branch applies. If the wait runs out, the
                // failure branch below still tries to release the port.
                var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

                if (completed && connectTask.Result && testHandler.IsConnected)
                {
                    testHandler.DisconnectAsync().Wait();
                    return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connection successful.", details = new { comPort, baudRate, slaveId } };
                }
                else
                {
                    // The cleanup wait is limited to 2 seconds and any exception is swallowed, so
                    // a failed disconnect does not hide the connect failure reported next.
                    try { testHandler.DisconnectAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
                    return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "MODBUS Serial connection failed.", details = new { comPort, baudRate, slaveId } };
                }
            }
        }
        catch (Exception ex)
        {
            // The catch covers errors from the config, the registry lookup, adapter construction,
            // or a connect task that faulted, whose Result throws.
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"MODBUS connection failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for Siemens S7 STREAM connectors.
    /// Reads from RouteProvider instead of file system.
    /// </summary>
    private static object TestSiemensS7Connection(RouteProvider route)
    {
        try
        {
            // The settings come from the route's config list, and a missing S7_CONFIG is reported
            // before any connect is attempted.
            var s7Config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (s7Config == null)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "S7_CONFIG not found in connector configuration.", details = new { } };
            }

            // The rack and slot defaults of 0 and 1 only fill in the details shown when the
            // setting is absent.
            var host = s7Config.Settings.GetValueOrDefault("IP", s7Config.Settings.GetValueOrDefault("HOST", ""));
            var rack = s7Config.Settings.GetValueOrDefault("RACK", "0");
            var slot = s7Config.Settings.GetValueOrDefault("SLOT", "1");

            // Use centralized SiemensS7Client configuration creation (reads from RouteProvider)
            var config = SiemensS7Client.GetS7Config(route);
            // A throwaway adapter, built from the same config the running connector would use, is
            // connected and then disconnected.
            var adapter = new SiemensS7Adapter(config, route.Name);

            // Try to connect with a short timeout
            var connectTask = adapter.ConnectAsync();
            var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

            // Result is read only after the wait has finished; see the Modbus TCP check above for
            // the order of the conditions.
            if (completed && connectTask.Result && adapter.IsConnected)
            {
                adapter.DisconnectAsync().Wait();
                return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "Siemens S7 connection successful.", details = new { host, rack, slot } };
            }
            else
            {
                // On failure the adapter is not disconnected here, and no error text from the
                // adapter is passed on, only the generic message.
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "Siemens S7 connection failed.", details = new { host, rack, slot } };
            }
        }
        catch (Exception ex)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"Siemens S7 connection failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for EtherNet/IP STREAM connectors.
    /// </summary>
    private static object TestEtherNetIPConnection(RouteProvider route)
    {
        try
        {
            // A missing ETHERNETIP_CONFIG is reported before any adapter is built.
            var eipConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (eipConfig == null)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "ETHERNETIP_CONFIG not found in connector configuration.", details = new { } };
            }

            var host = eipConfig.Settings.GetValueOrDefault("IP", eipConfig.Settings.GetValueOrDefault("HOST", ""));
            // 44818 is the default port of the EtherNet/IP standard and is used only for display
            // when PORT is not set.
            var port = eipConfig.Settings.GetValueOrDefault("PORT", "44818");

            // Use centralized EtherNetIPClient configuration creation (reads from RouteProvider)
            var config = EthernetIPClient.GetEIPConfig(route);

            // Create EtherNet/IP adapter and test connection
            var adapter = new EthernetIPAdapter(config, route.Name);

            // Try to connect with a short timeout
            var connectTask = adapter.ConnectAsync();
            var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

            // The conditions follow the same pattern as the other OT tests: the wait finished, the
            // task returned true, and the adapter reports that it is connected.
            if (completed && connectTask.Result && adapter.IsConnected)
            {
                adapter.DisconnectAsync().Wait();
                return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "EtherNet/IP connection successful.", details = new { host, port } };
            }
            else
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "EtherNet/IP connection failed.", details = new { host, port } };
            }
        }
        catch (Exception ex)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"EtherNet/IP connection failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for Omron FINS STREAM connectors.
    /// </summary>
    private static object TestFinsConnection(RouteProvider route)
    {
        try
        {
            // A missing FINS_CONFIG is reported before any adapter is built.
            var finsConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FINS_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (finsConfig == null)
            {
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "FINS_CONFIG not found in connector configuration.", details = new { } };
            }

            var host = finsConfig.Settings.GetValueOrDefault("IP", finsConfig.Settings.GetValueOrDefault("HOST", ""));
            // PORT defaults to 9600 for display. The adapter takes its real port from the config
            // built below.
            var port = finsConfig.Settings.GetValueOrDefault("PORT", "9600");

            // Use centralized FINSClient configuration creation (reads from RouteProvider)
            var config = FinsClient.GetFinsConfig(route);

            // Use FinsAdapter which properly handles Connect() and raises exceptions on failure
            var adapter = new FinsAdapter(config, route.Name);

            // Try to connect with a short timeout
            var connectTask = adapter.ConnectAsync();
            var completed = connectTask.Wait(TimeSpan.FromSeconds(10));

            // The same three conditions decide success here.
            if (completed && connectTask.Result && adapter.IsConnected)
            {
                adapter.DisconnectAsync().Wait();
                return new { success = true, connectorName = route.Name, connectorType = route.Type, message = "OMRON FINS connection successful.", details = new { host, port } };
            }
            else
            {
                // Ensure cleanup on failure
                try { adapter.DisconnectAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
                // The generic failure message does not include the adapter's own error text.
                return new { success = false, connectorName = route.Name, connectorType = route.Type, message = "OMRON FINS connection failed.", details = new { host, port } };
            }
        }
        catch (Exception ex)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"OMRON FINS connection failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for Modbus SERVER connectors.
    /// Reports whether the embedded server is actually listening.
    /// </summary>
    private static object TestModbusServerConnection(RouteProvider route)
    {
        try
        {
            // The config is read before the route lookup so that its port can also be reported in
            // the "not initialized" result.
            var config = ModbusClient.GetModbusServerConfig(route);

            // The server test looks only at the monitored route that is already running; it never
            // opens a client connection to the server.
            if (_monitoredRoutes.TryGetValue(route.Name, out var monitored) &&
                monitored is ModbusServerRoute serverRoute)
            {
                // Only the Connected state counts as listening. Any other state, such as one left
                // by a bind failure, gives success = false.
                var isListening = serverRoute.Status.ConnectionState == RouteConnectionState.Connected;
                return new
                {
                    success = isListening,
                    connectorName = route.Name,
                    connectorType = route.Type,
                    message = isListening
                        ? $"Modbus server is listening at {serverRoute.EndpointSummary}."
                        : $"Modbus server is not listening (check logs for bind errors, e.g. port in use).",
                    details = new
                    {
                        endpoint = serverRoute.EndpointSummary,
                        port = config.Port,
                        slaveId = config.SlaveId,
                        connections = serverRoute.ConnectionCount
                    }
                };
            }

            // This branch runs when no ModbusServerRoute is monitored under this name, so only the
            // configured port can be reported.
            return new
            {
                success = false,
                connectorName = route.Name,
                connectorType = route.Type,
                message = "Modbus server connector is not initialized.",
                details = new { port = config.Port }
            };
        }
        catch (Exception ex)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"Modbus server connection test failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for OPC UA SERVER connectors.
    /// Reports whether the embedded server is actually listening.
    /// </summary>
    private static object TestOpcUaServerConnection(RouteProvider route)
    {
        try
        {
            // As for Modbus, the config is read first so the configured port is known even when
            // the server route is missing.
            var config = OpcUaClient.GetOpcUaServerConfig(route);

            if (_monitoredRoutes.TryGetValue(route.Name, out var monitored) &&
                monitored is OpcUaServerRoute serverRoute)
            {
                // Success reflects only the monitored route's connection state. The session count
                // is reported but does not affect the result.
                var isListening = serverRoute.Status.ConnectionState == RouteConnectionState.Connected;
                return new
                {
                    success = isListening,
                    connectorName = route.Name,
                    connectorType = route.Type,
                    message = isListening
                        ? $"OPC UA server is listening at {serverRoute.EndpointUrl}."
                        : $"OPC UA server is not listening (check logs for bind/certificate errors).",
                    details = new
                    {
                        endpoint = serverRoute.EndpointUrl,
                        port = config.ServerPort,
                        sessions = serverRoute.SessionCount
                    }
                };
            }

            // No OpcUaServerRoute is monitored under this name, so the test reports that it is not
            // initialized.
            return new
            {
                success = false,
                connectorName = route.Name,
                connectorType = route.Type,
                message = "OPC UA server connector is not initialized.",
                details = new { port = config.ServerPort }
            };
        }
        catch (Exception ex)
        {
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"OPC UA server connection test failed: {ex.Message}", details = new { } };
        }
    }

    /// <summary>
    /// Tests the configuration for Allen-Bradley FETCH connectors by opening a real
    /// EtherNet/IP session and reading a probe tag.
    ///
    /// The probe reports success or failure, with an important caveat: on
    /// ControlLogix/CompactLogix a bare EIP session (0.0.0.0:0) only exists for the
    /// Message Router, so a bare probe against a working PLC can fail. A probe address
    /// (a known tag) gives a meaningful test.
    /// </summary>
    private static object TestAllenBradleyConnection(RouteProvider route)
    {
        try
        {
            // Unlike the other OT tests, the config comes from the route through
            // AllenBradleyClient; no config type is looked up here.
            var config = AllenBradleyClient.GetAllenBradleyConfig(route);
            // A null probe address means only the bare session is tested. That choice also sets
            // the probeMode text below.
            var probeAddress = AllenBradleyClient.GetProbeAddress(route);

            // ProbeAddress is set before ConnectAsync so that the connect can read the probe tag.
            var adapter = new AllenBradleyAdapter(config, route.Name) { ProbeAddress = probeAddress };

            // ConnectAsync bounds the TCP connect by Timeout and the session open by its
            // own watchdog; the outer wait is a last-resort guard sized above that.
            var connectTask = adapter.ConnectAsync();
            // The outer bound in milliseconds is twice the configured Timeout plus 2000. For
            // example, a Timeout of 3000 gives 8000 ms.
            var completed = connectTask.Wait(TimeSpan.FromMilliseconds(config.Timeout * 2 + 2000));

            // Success needs the wait to finish, the task to return true and the adapter to report
            // that it is connected, in that order, so Result never blocks.
            var success = completed && connectTask.Result && adapter.IsConnected;
            if (success)
            {
                adapter.DisconnectAsync().Wait();
            }

            // The message names the tag when a probe address is set, for example "tag 'X'", and
            // otherwise says that only the session was tested.
            var probeMode = probeAddress != null ? $"tag '{probeAddress}'" : "EtherNet/IP session";

            // On failure the adapter's LastConnectError is added to the message, or "no reply"
            // when it is null. DeviceFamily is turned into a string for the details.
            return new
            {
                success,
                connectorName = route.Name,
                connectorType = route.Type,
                message = success
                    ? $"Allen Bradley connection successful ({probeMode})."
                    : $"Allen Bradley connection failed ({probeMode}): " + (adapter.LastConnectError ?? "no reply"),
                details = new { ip = config.IP, port = config.Port, deviceFamily = config.DeviceFamily.ToString(), path = config.Path, probe = probeMode }
            };
        }
        catch (Exception ex)
        {
            // Exceptions from building the config or adapter, or a faulted connect task whose
            // Result throws, end up here with empty details.
            return new { success = false, connectorName = route.Name, connectorType = route.Type, message = $"Allen Bradley connection failed: {ex.Message}", details = new { } };
        }
    }
}
