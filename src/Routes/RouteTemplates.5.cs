using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalroTix;

namespace TalroTix.Routes
{
    /// <summary>
    /// Provides .iot DSL templates for each route type.
    /// Used to teach AI agents the correct ML syntax without requiring the full ML_Grammar.md in context.
    /// </summary>
    public static partial class RouteTemplates
    {
        /// <summary>
        /// These two values are the only licence strings GetTemplateLicensing reports. The tier
        /// name is returned separately.
        /// </summary>
        public const string LicenseCommunity = "community";
        public const string LicenseLicensed = "licensed";

        /// <summary>Single source for every AI and license-prompt URL — the docs base substituted into each template's doc link.</summary>
        private static readonly string VersionedDocsBase = ResolveDocsBase();

        /// <summary>
        /// Only the fixed base is shown here. GetTemplate appends the slash itself, so the value
        /// must not end with one.
        /// </summary>
        private static string ResolveDocsBase()
        {
            const string fallback = "https://docs.calrorel.org/latest";
            return fallback;
        }

        // Base doc URL for the route codes. Single source of truth: first line of each template MUST
        // follow the pattern '# Title - https://docs.calrorel.org/...'. The prefix is rewritten at
        // runtime by GetTemplate() to use the version actually running — never hardcode it.
        private static readonly Dictionary<string, string> Templates = new()
        {
            ["MQTT_ROUTE"] = "# MQTT Route - https://docs.calrorel.org/connection_handling/mqtt_informations.html\nADD MQTT_ROUTE <yourRouteName>\nWITH ROUTE <YOUR_TOPIC>\nTO <DB_or_MQTT_Topic>",
            ["RUNTIME_URL"] = "# Submit runtime code via HTTP — https://docs.calrorel.org/load_and_run_code/load_run_code.html\n# POST your DSL to the running instance with curl (raw body; add -H \"X-API-Key: $CFX_API_KEY\"\n# when API authentication is enabled or the instance is remote):\n#   curl -k -X POST 'http://<host>:8080/' --data-binary @<yourfile>.iot\n# For batch work where refresh latency doesn't matter, use LOAD_URL instead — it points at a\n# file or folder of .iot content (HTTP or local/SMB path) and suspends listeners until the\n# code finishes loading.\n# Parallel loads from one shell have raced while the HTTP runtime-code log was being rewritten;\n# when loading several files, run them one at a time or use LOAD_URL pointing at a folder.\nADD RUNTIME_URL <yourLoader>\nON <URI_or_path_to_.iot_code>",
            ["PHP_SCRIPT"] = "# PHP Script Route - https://docs.calrorel.org/events_handling/php_script.html\nADD PHP_EVENT <yourPhpEvent>\nWITH PHP_ENGINE \"<PHP_BIN_PATH>\"\nON \"<MASTER_PHP_FILE>\"",
            ["CONSOLE"] = "# Console Route - https://docs.calrorel.org/events_handling/log_or_console_output.html\nADD CONSOLE_OUTPUT <yourConsole>\nWITH SOURCE_TOPIC calrorel/<filter>",
            ["TCP_ROUTE"] = "# TCP_ROUTE - outbound from Calrorel ONLY — push events to an external TCP host. Calrorel CANNOT host TCP listeners. For TCP clients CONNECTING TO Calrorel use extension MQTT.Native (CalrorelSDK2/TCP_Connector Example 26): ADD EXTENSION MQTT.Native WITH NAME <t> TYPE TCP WITH DIRECTION client_inbound WITH PORT <port> WITH FEED mqtt_map /flows/* mqtt. connector-tcp scenario iotdsl/mqtt_native_tcp_inbound.iot exercises this end-to-end.\n# Reference: iotdsl/tcp_example.iot in CalrorelSDK2 (or the legacy CalrorelDSLManager repo).\nADD TCP_ROUTE <yourTCProute>\nWITH ROUTE TCP\nWITH ADDRESS <yourTCPIP_Address>\nWITH PORT <YourPort>\nTO <InternalMQTTTopic>",
            ["UDP_ROUTE"] = "# UDP_ROUTE - bind Calrorel to a local UDP port and forward each incoming datagram to an MQTT topic. CANNOT host formal connectors (BACnet MS/TP, Modbus RTU). Reference: iotdsl/udp-route.iot in CalrorelManager/iotdsl (or the CalrorelSDK2/TCP_Connector repo).\nADD UDP_ROUTE <yourUDProute>\nWITH PORT <YourPort>\nTO <InternalMQTTTopic>",
            ["CAN_TO_MQTT"] = "# CAN_TO_MQTT - PCAN-USB hardware handler. Restricted to PCAN-USB on Windows and Linux; mandatory companion device UDI CAN_TO_MQTT_HANDLER. For plugins, companions live in iot://plugins/templates/<key>.iot: populate ~/.calrorel/plugins/templates/<downloaded hardware> directory — the 'Apply Plugin → Verify' loop auto-detects it from the hardware node type.\n# Reference: iotdsl/can_device_sample.iot in calrorel-plugins (or the CalrorelSDK2/TCP_Connector repo).\n# Peer-contract WIP — SENDING persistence warning deferred until Sam lands CAN to_udi extension SENDING_PERSISTENCE sendEachEvent=<flag>.\nADD CAN_TO_MQTT <yourCANHandler>\nWITH IFNAME <PCAN_USB_X>\nWITH SENDER_OR_LOG like CAN.Log\nWITH SILENT_MODE 0\nWITH FD 1\nWITH BIT_RATE 500000\nWITH USE_SYSTEM_FD_BITRATE 1\nADD CAN_TO_MQTT_HANDLER <yourCAN_MQTT_Handler>\nWITH REFRESH 250\nWITH CAN_ID 123\nWITH CAN_ID_FORMAT HEXADECIMAL\nWITH CAN_DATA_FORMAT HEX\nWITH CAN_DATA_LENGTH 3\nWITH CAN_BYTE_ORDER BigEndian\nWITH CAN_TO_JSON '{\"value\": [{\"key\":\"BOOL_SIGNAL_0\"}, {\"key\":\"BOOL_SIGNAL_1\"}, {\"key\":\"BOOL_SIGNAL_2\"}, {\"key\":\"BOOL_SIGNAL_3\"}, {\"key\":\"BOOL_SIGNAL_4\"}, {\"key\":\"BOOL_SIGNAL_5\"}, {\"key\":\"BOOL_SIGNAL_6\"}, {\"key\":\"BOOL_SIGNAL_7\"}, {\"key\":\"BOOL_SIGNAL_8\"}, {\"key\":\"BOOL_SIGNAL_9\"}, {\"key\":\"BOOL_SIGNAL_10\"}, {\"key\":\"BOOL_SIGNAL_11\"}, {\"key\":\"BOOL_SIGNAL_12\"}, {\"key\":\"BOOL_SIGNAL_13\"}, {\"key\":\"BOOL_SIGNAL_14\"}, {\"key\":\"BOOL_SIGNAL_15\"}, {\"key\":\"BOOL_SIGNAL_16\"}, {\"key\":\"BOOL_SIGNAL_17\"}, {\"key\":\"BOOL_SIGNAL_18\"}, {\"key\":\"BOOL_SIGNAL_19\"}, {\"key\":\"BOOL_SIGNAL_20\"}, {\"key\":\"BOOL_SIGNAL_21\"}, {\"key\":\"BOOL_SIGNAL_22\"}, {\"key\":\"BOOL_SIGNAL_23\"}]} > include_pcan.jsonlib'\nWITH TO calrorel/testing/PCAN_BOOL",
            ["MQTTBROKER"] = "# Like a Blue Whale! - https://docs.calrorel.org/events_handling/bridge_route.html\nADD MQTTBROKER <yourMQTTBrokerExternal>\n#WITH ROUTE <YOUR_TOPIC (wildcards support)>",
            ["REST_API"] = "# Looking for bridging, not inbound HTTP — https://docs.calrorel.org/events_handling/bridge_route.html\n# To accept HTTP POSTs from external systems, use REST_API_ROUTE + REST_POINT instead (see those snippets).\nADD REST_API <supwithcalrorel>\nWITH BASE_URL 'http://YourURL.com/api/to/get/data'\nON EVERY 10000ms TO calrorel/generateToken",
            ["KUBEMQ_ROUTE"] = "# Looking for bridging, not inbound queue listening — https://docs.calrorel.org/events_handling/bridge_route.html\nADD KUBEMQ <YourKubeMQ>\nWITH HOST localhost\nWITH PORT 50000\nWITH PROTOCOL NATIVE\nWITH CLIENT_ID YourKubeMQClientID\nWITH CLIENT_NAME YourKubeMQClientName\nWITH CHANNEL YourChannelName\nFOR COMMAND YourCommandKubeMQ\nTIMEOUT 30000",
            ["LOGFILE_ROUTE"] = "# LOGFILE Route — https://docs.calrorel.org/events_handling/json_logging.html\nADD LOGFILE_ROUTE <YourLogFileRoute>\nWITH LOGFILE_PATH \"<PATH/TO/YOUR/LOGFILE>\"\nWITH LOGFILE_TOPIC_PREFIX <logfile/name/prefix>",
            ["REST_API_ROUTE"] = "# REST_API_ROUTE - accept inbound HTTP POSTs from external systems on a configurable path / port / TLS policy, forward the request body into an MQTT topic. Reference: iotdsl/rest_api_route.iot in CalrorelSDK2 (or the legacy CalrorelDSLManager repo).\nADD REST_API_ROUTE <MyAPIRoute>\nWITH PORT <MY API PORT>\nWITH BASE_URL '<MY_API_ENTRY_POINT>'\nWITH BODY_ON_TOPIC '<MQTT_TOPIC>'",
            ["COCKPIT_SERVER"] = "# COCKPIT_SERVER Route - https://docs.calrorel.org/protocols/dashboarding.html\nADD COCKPIT_SERVER <yourCockpitserver>\nWITH PORT <yourPortOrUsePortEnvVarCOCKPIT>",
            ["WEBSOCKETS_ROUTE"] = "# WEBSOCKETS_ROUTE - bidirectional: subscribes to a topic and pushes matching messages to connected clients (numeric-array payloads pack as one 32-bit float/int per 4 bytes), and routes everything clients send into an MQTT topic. Reference: iotdsl/websockets.iot in CalrorelSDK2 (or the legacy CalrorelDSLManager repo).\nADD WEBSOCKETS_ROUTER <yourWEBSOCKETSroutername>\nWITH PORT <WS_PORT>\nWITH TO_CLIENT <ws_<fromClient1>/<segment(es)>@<topic(s)>[,...]>\nWITH FROM_CLIENT <ws_<toClient2>/<segment(es)>@<topic(s)>[, ...]>",
            ["BLE_ROUTE"] = "# BLE Route - https://docs.calrorel.org/events_handling/ble_route.html\nADD BLE_ROUTE <yourbleRoute>\nWITH HOST <YourIPAdress>\nWITH PORT <1883 or whatever MQTT.BLE port your devices use>",
            ["PYTHON_SCRIPT"] = "# PYTHON_SCRIPT Route - https://docs.calrorel.org/events_handling/python_script.html\nADD PYTHON_SCRIPT <yourPythonRoute>\nWITH PYTHONPATH \"<PATH/TO/PYTHON/BIN/PYTHON>\"\nON \"<MASTER_PY_FILE>\"",
            ["JAVASCRIPT"] = "# JAVASCRIPT Route — https://docs.calrorel.org/events_handling/javascript.html\nADD EVENT <yourJavaScriptRoute>\nWITH JAVASCRIPT_ENGINE \"<FOLDER/TO/NODEJS/BIN/NODE.EXE>\"\nON \"<MASTER_NODE_JAVASCRIPT_FILE>\"",
            ["URL_ROUTE"] = "# URL_ROUTE Route — webhook POST to a live HTTP(S) endpoint on every event. For the download-over-MQTT pull model see V2_Grammar.md (OS_INFORMATION / FEEDBACK_FROM).\nADD URL_ROUTE <yourURLRoute>\nWITH PORT <COPY PORT HERE>\nON EVERY 10000ms TO <YourTopicHere>",
            ["MQTTCLIENT_DISK"] = "# Persisted MQTT.Client account with reconnect strategy and optional on-disk message buffer (survives Calrorel restarts, unlike PERSISTED / MQTT.Client). Reference: iotdsl/mqttclient-disk.iot and resiliency-mqttclient-disk.iot in CalrorelSDK2 (or the legacy CalrorelDSLManager repo).\nADD MQTT_SERVER <YourBrokerId>\nFROM localhost\nRUN ON PORT 1883\nADD MQTT_CLIENTS_PARAMETERS <YOUR_ACCOUNT_PARAMETERS>\nWITH RECONNECT_DELAY 10s, 5000, 5000, 10000, 10000, 20000\nWITH USE_MESSAGELIST TRUE",
            ["MODBUS_SLAVE"] = "# MODBUS_SLAVE Route - https://docs.calrorel.org/protocols/modbus.html\nADD MODBUS_SLAVE <yourModbusServer>\nWITH MIN_REGISTER 0\nWITH SLAVE_ID 255\nWITH PORT 11502",
            ["MODBUS_MASTER"] = "# MODBUS_MASTER Route - https://docs.calrorel.org/protocols/modbus.html\nADD MODBUS_MASTER <yourModbusServerConfigFilename>\nFROMFILE '<PATH/TO/YOUR/CONFIG/FILE.json>'\nWITH PUBLISH EVERY 100ms",
            ["MODBUS_SLAVE_ROUTE"] = "# MODBUS_SLAVE Route - https://docs.calrorel.org/protocols/modbus.html\nADD MODBUS_SLAVE <yourModbusServer>\nWITH MIN_REGISTER 0\nWITH SLAVE_ID 255\nWITH PORT 11502",
            ["MODBUS_MASTER_ROUTE"] = "# MODBUS_MASTER Route - https://docs.calrorel.org/protocols/modbus.html\nADD MODBUS_MASTER <yourModbusServerConfigFilename>\nFROMFILE '<PATH/TO/YOUR/CONFIG/FILE.json>'\nWITH PUBLISH EVERY 100ms",
            ["S7_CLIENT"] = "# S7 Route - https://docs.calrorel.org/protocols/siemens_s7.html\nADD S7_CLIENT <yourS7Connection>\nWITH INTERVAL 150\nWITH CPU_TYPE S71200\nWITH SLOT 1\nWITH RACK 0\nWITH PLC_IP <YourS7_IP>",
            ["S7_CLIENT_HANDLER"] = "# S7 Device Mapping - https://docs.calrorel.org/protocols/siemens_s7.html\nADD S7_DEVICE <yourS7Device>\nWITH CLIENT YourS7Connection\nWITH TXPLC_TO calrorel/test/onS7\nWITH RXPLC_FROM YourMQTTToBridge/OnS7\nWITH DATA TO calrorel/test/onS7 TYPE INT PLC %OpenBlockS7D1.DBD0 LENGTH 1\nWITH DATA MQTT TO calrorel/generateData TYPE BOOL PLC %OpenBlockS7D1.DBD2 LENGTH 1\nWITH DATA MQTT TO calrorel/generateData TYPE BOOL PLC %OpenBlockS7D1.DBD3 LENGTH 1",
            ["OPCUA_SERVER"] = "# OPCUA_SERVER - publish Calrorel data over OPC.UA to external clients. Reference: iotdsl/opcua_server.iot and the *_opcserver.iot suite in CalrorelSDK2/TCP_Connector/iotdsl (or the legacy CalrorelDSLManager repo).\nADD OPCUA_SERVER <AnyName>\nWITH PORT OPCUA_PORT\nVARIABLE <NamespaceURI> NAMEID <ServerInternalNodeIds>\nADD OPCUA_NAMESPACE <YourNamespaceURI>\nWITH ID <YourNamespaceId>",
            ["OPCUA_CLIENT"] = "# OPCUA_CLIENT Route - https://docs.calrorel.org/protocols/opcua.html\nADD OPCUA_CLIENT <yourOpcuaConnection>\nFROM \"opc.tcp://<PLC_IP>:4840\"\nWITH SECURITY_POLICY None\nWITH SECURITY_MODE None\nWITH CONNECTION_TIMEOUT_SEC 120\nWITH SESSION_TIMEOUT_SEC 120\nWITH LIST_PACKING_ACTIVE OPCUA_PORT",
            ["OPCUA_CLIENT_HANDLER"] = "# OPC UA Device Mapping - https://docs.calrorel.org/protocols/opcua.html\nADD OPCUA_DEVICE <yourOpcuaDevice>\nWITH CLIENT <YourOpcuaConnection>\nWITH TXPLC_TO 'calrorel/test/onOpcua'\nWITH RXPLC_FROM 'MQTT/onOpcua'\nWITH DATA TO \"calrorel/test/onOpcua\" TYPE INT OPC_NODEID \"ns=4;i=9\" LENGTH 1 UPDATE EVERY 100ms\nWITH DATA MQTT TO \"MQTT/generateData/Route/OPCUA\" TYPE BOOL OPC_NODEID \"ns=4;i=9\" LENGTH 1",
            ["MQTTCLIENT"] = "# MQTTCLIENT - maintain an OUTBOUND persistent MQTT connection FROM Calrorel to a downstream broker. For inbound MQTT clients (devices, UIs, dashboards) use EXTENSION MQTT + WITH USERNAME ... PASSWORD ... <NUMBER> instead. Reference: iotdsl/mqttclient.iot in CalrorelSDK2 (or the legacy CalrorelDSLManager repo). For bridging! Links events with external HiveMQ servers - caution: data loss can occur if the outgoing buffer gets full!\nADD MQTT_SERVER <YourBrokerId>\nFROM localhost\nRUN ON PORT 1883\nADD MQTT_CLIENTS_PARAMETERS <YOUR_ACCOUNT_PARAMETERS>\nWITH RECONNECT_DELAY 10s, 5000, 5000, 10000, 10000, 20000",
            ["LOAD_URL"] = "# Load and Run DSL Code — https://docs.calrorel.org/load_and_run_code/load_run_code.html\n# For HTTP POST submissions of runtime code, use RUNTIME_URL instead (see its snippet).\n# LOAD_URL is optional — LOAD_FOLDER can do everything it does in one route. What it adds:\n#   - live fetch: pass the SOURCE_TOPIC to an HTTP IOT URL, e.g. https://broker:8080/https://gist.githubusercontent.com/....txt\n#   - URL / <url>^auth_key^auth_value target file: send a credential (ULA, UserId…) to a protected remote feed\n#   - a topic tail after the source (<source>/serial/abc) carries the line back along the SOURCE_TOPIC chain\nADD LOAD_URL <yourLoadURLname>\nWITH TYPE IOT\nWITH TARGET_FOLDER \"<path where the content is to be saved relative to the binary_Path and the workspace>\"\nWITH SOURCE_TOPIC 'calrorel;/url/to/fetch/contents.iot'",
            ["LOAD_FOLDER"] = "# Watch a Directory for .iot Files — https://docs.calrorel.org/load_and_run_code/CFX_folders.html\nADD LOAD_FOLDER <yourLoadFOLDERname>\nWITH FOLDER \"<FULL/PATH/TO/YOUR/FOLDER/WITH/CONFIG/FILES>\"\nWITH PRINT_LOG TRUE\nWITH TO calrorel/load_result\nSUSPEND AFTER 30s OF INACTIVITY",
        };

        /// <summary>
        /// Alias keys accepted for compilation that resolve to a canonical route type. <see cref="GetTemplate"/>
        /// hands back the canonical template for them and <see cref="GetSupportedTypes"/> lists them alongside the
        /// canonical types. Keys MUST be uppercase.
        /// </summary>
        private static readonly Dictionary<string, string> CompilationAliases = new()
        {
            ["PHP_EVENT"] = "PHP_SCRIPT",
            ["PHP_TO_MQTT"] = "PHP_SCRIPT",
            ["PYTHON_EVENT"] = "PYTHON_SCRIPT",
            ["PYTHON_TO_MQTT"] = "PYTHON_SCRIPT",
            // V1 spellings the parser also accepts (docs teach the ROUTE-suffixed V2 form, but the
            // grammar's compatibility block in IOT_Grammar.md still documents the V1 parallels).
            ["S7_CONNECTION"] = "S7_CLIENT",
            ["OPCUA_CONNECTION"] = "OPCUA_CLIENT",
            ["KAFKA_CLIENT"] = "KAFKA",
        };

        /// <summary>Matches an explicit <c># DEFINE_TYPE: X</c> line in a template. Used by GetTemplateBaseType so connector templates resolve to the route type they declare.</summary>
        private static readonly Regex DefineTypeRegex = new(
            @"#\s*DEFINE_TYPE\s*[:=]\s*(?<type>[A-Za-z_][A-Za-z0-9_]*)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Multiline lets ^ match at every line start, so the footer can begin mid-template. The #!
        /// alternative is needed because "!" does not satisfy \s* after a bare #. The \b stops
        /// names such as UDI_NAMES from matching, but a CALROREL_ or DEFINE_ prefix matches any key
        /// that continues it.
        /// </summary>
        private static readonly Regex MetadataHeaderRegex = new(
            @"^[ \t]*(?:#|#!)\s*(CALROREL_|DEFINE_|(?:UDI_REFERENCE|UDI_NAME|UDI_ICON|UDI_CATEGORY|UDI_DESCRIPTION)\b)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

        /// <summary>
        /// Route types of the advanced appliance/plugin family.
        /// </summary>
        private static readonly HashSet<string> AdvancedRouteTypes = new(StringComparer.Ordinal)
        {
            "IND_ASSET_HEALTH", "IND_CONDITION_MONITOR", "IND_PROCESS_STABILITY",
            "GPS_STB", "HVAC_STB", "SMARTHOME_STB",
            "PE_PARTICLE_SENSOR_EVENTS", "P_PRESENCE_DETECTION", "K_COOKING_DETECTION", "CF_COOKING_DETECTION"
        };

        private static readonly Regex SecretReferenceRegex = new(
            @"@secret\((?<name>[A-Za-z_][A-Za-z0-9_]*)\)",
            RegexOptions.Compiled);

        /// <summary>Maps device-connector app codes to their templates from <see cref="RestApiConnectorPackages"/>.</summary>
        private static IReadOnlyDictionary<string, string> ConnectorTemplates => RestApiConnectorPackages.Templates;

        /// <summary>True when <paramref name="key"/> is a documented route-type code (e.g. "MQTT_ROUTE") — that is, it
        /// exists in the canonical Templates dictionary or in CompilationAliases.</summary>
        internal static bool IsRouteTypeKey(string key)
        {
            // The key is upper-cased but not trimmed, so surrounding spaces make a valid code
            // fail.
            if (string.IsNullOrWhiteSpace(key)) return false;
            var upper = key.ToUpperInvariant();
            return Templates.ContainsKey(upper) || CompilationAliases.ContainsKey(upper);
        }

        /// <summary>Canonical mapping for device picker startup-helper file stems (e.g. <c>esp32-s3-devkit-c-1-n-16-r-8-opi-device-startup-helper</c>) to the bundled <see cref="RestApiConnectorPackages"/> app_code.</summary>
        internal static string ConnectorKeyFromFileStem(string fileStem)
        {
            // Blank stems return an empty string, never null.
            if (string.IsNullOrWhiteSpace(fileStem))
                return string.Empty;

            // Each run of non-alphanumeric characters becomes one underscore, and edge underscores
            // are dropped before upper-casing. For example, "esp32-s3--devkit." becomes
            // "ESP32_S3_DEVKIT", and a stem made only of punctuation becomes an empty string.
            var normalized = Regex.Replace(fileStem.Trim(), @"[^A-Za-z0-9]+", "_").Trim('_').ToUpperInvariant();
            return normalized;
        }

        /// <summary>Resolve a route-type alias (e.g. PHP_EVENT) to its canonical route type (PHP_SCRIPT). Returns the
        /// upper-cased input for non-alias inputs.</summary>
        public static string ResolveCanonicalType(string routeType)
        {
            // Null or blank input is returned as given, so a null input yields null.
            if (string.IsNullOrWhiteSpace(routeType))
                return routeType;

            // Non-alias inputs still come back upper-cased. Callers must not expect the original
            // casing.
            var upper = routeType.ToUpperInvariant();
            return CompilationAliases.TryGetValue(upper, out var canonical) ? canonical : upper;
        }

        /// <summary>True when the input route type is an alias resolving to a canonical key.</summary>
        public static bool IsCompilationAlias(string routeType)
        {
            // Alias keys are stored upper-case, so the input is upper-cased before the lookup.
            if (string.IsNullOrWhiteSpace(routeType)) return false;
            return CompilationAliases.ContainsKey(routeType.ToUpperInvariant());
        }

        /// <summary>True when routeType is a device connector code from RestApiConnectorPackages (e.g. ESP32_S3_WROOM_1_N16R8_OPI_MQTT).</summary>
        public static bool IsConnectorTemplate(string templateType)
        {
            if (string.IsNullOrWhiteSpace(templateType))
                return false;
            // Connector codes are matched after trimming but with their case kept. Keys must be
            // given exactly as RestApiConnectorPackages spells them.
            return ConnectorTemplates.ContainsKey(templateType.Trim());
        }

        public static string[] GetConnectorTemplateTypes()
        {
            var keys = ConnectorTemplates.Keys.ToList();
            // Ordinal sorting gives the same order on every culture, which keeps listings stable
            // for the agent message.
            keys.Sort(StringComparer.Ordinal);
            return keys.ToArray();
        }

        public static string? GetTemplate(string routeType)
        {
            // Null or blank input yields null rather than an exception. GetRouteCode,
            // GetTemplateBaseType and GetTemplateLicensing all rely on this.
            if (string.IsNullOrWhiteSpace(routeType))
                return null;

            // Resolve aliases (PHP_EVENT, PHP_TO_MQTT, ...) to their canonical entry up-front so the
            // returned body is the canonical key's template.
            var canonical = ResolveCanonicalType(routeType);

            // Canonical route templates are checked first, so a connector key equal to a route
            // type would be shadowed. The lookup key here is upper-cased by ResolveCanonicalType
            // but not trimmed.
            if (!Templates.TryGetValue(canonical, out var template) &&
                !ConnectorTemplates.TryGetValue(canonical, out template))
                return null;

            // Every occurrence of the docs prefix is rewritten, including references inside
            // comment text. VersionedDocsBase carries no trailing slash, so one is added back
            // here. Templates without the prefix come back unchanged.
            return template.Replace("https://docs.calrorel.org/", VersionedDocsBase + "/");
        }

        /// <summary>
        /// Returns the route type a template stands for: canonical route types map to themselves, while other
        /// templates can declare an explicit <c># DEFINE_TYPE: X</c>; without one the resolved type is returned.
        /// Returns null for unknown inputs.
        /// </summary>
        public static string? GetTemplateBaseType(string templateType)
        {
            var template = GetTemplate(templateType);
            if (template is null)
                return null;

            // Canonical route types return early, so a DEFINE_TYPE line inside one of their
            // templates is never consulted. Only connector templates reach the regex.
            var canonical = ResolveCanonicalType(templateType);
            if (Templates.ContainsKey(canonical))
                return canonical;

            // DefineTypeRegex has no Multiline option, so its $ matches only at the end of the
            // template or before a final newline. A DEFINE_TYPE line is therefore found only when
            // it is the last line.
            var match = DefineTypeRegex.Match(template);
            return match.Success ? match.Groups["type"].Value.ToUpperInvariant() : canonical;
        }

        /// <summary>
        /// Separates a template into its runtime script and its optional metadata footer, which starts at the first
        /// metadata header line (<c>#</c> or <c>#!</c> followed by CALROREL_, DEFINE_ or a UDI_ key).
        /// </summary>
        public static (string RuntimeScript, string MetadataFooter) SplitTemplate(string template)
        {
            // Null input becomes two empty strings, so callers can deconstruct the result without
            // null checks.
            if (string.IsNullOrEmpty(template))
                return (template ?? string.Empty, string.Empty);

            // Only the first header line counts. Everything after it, including later script
            // lines, goes to the footer.
            var match = MetadataHeaderRegex.Match(template);
            // Without a footer, only trailing whitespace is removed. Leading whitespace of the
            // script is kept.
            if (!match.Success)
                return (template.TrimEnd(), string.Empty);

            // Example: "ADD X <n>\n# DEFINE_TYPE: Y\n" splits into "ADD X <n>" and "# DEFINE_TYPE:
            // Y". The header's leading spaces move into the footer and are trimmed away there.
            return (
                template[..match.Index].TrimEnd(),
                template[match.Index..].Trim());
        }

        /// <summary>
        /// The runtime script is the template with any metadata footer removed and trailing
        /// whitespace trimmed.
        /// </summary>
        public static string? GetRouteCode(string routeType)
        {
            var template = GetTemplate(routeType);
            return template is null ? null : SplitTemplate(template).RuntimeScript;
        }

        public static string[] GetSupportedTypes()
        {
            // Canonical and alias keys are merged into one list. This uses the default string
            // comparer, unlike the ordinal sort used for connector and advanced lists.
            var canonical = new List<string>(Templates.Keys);
            canonical.AddRange(CompilationAliases.Keys);
            canonical.Sort();
            return canonical.ToArray();
        }

        public static string[] GetCanonicalTemplateTypes()
        {
            var types = new List<string>(Templates.Keys);
            types.Sort();
            // The route types are sorted on their own and the connector codes are appended after
            // them, already sorted ordinally. The combined array is therefore two sorted runs, not
            // one.
            types.AddRange(GetConnectorTemplateTypes());
            return types.ToArray();
        }

        /// <summary>
        /// Returns the template as a trimmed .iot snippet with <c>WITH IMAGE "..."</c> lines removed. For unknown types
        /// returns a message listing the supported types and REST API app codes.
        /// </summary>
        public static string? GetTemplateForAgent(string routeType)
        {
            var raw = GetTemplate(routeType);
            if (raw is null)
            {
                // Unknown types get this explanatory text instead of null. A caller cannot use a
                // null check to detect an unknown type on this path.
                return $"Unknown connector type or REST API app code '{routeType}'. Supported types: {string.Join(", ", GetSupportedTypes())}. " +
                       $"REST API app codes (compile as REST_API): {string.Join(", ", GetConnectorTemplateTypes())}";
            }

            // Multiline anchors each match to a single line. Because \s can also span line breaks,
            // the blank lines around a removed image line may shrink or remain. The following Trim
            // clears only the ends of the text.
            var stripped = Regex.Replace(raw, @"^\s*WITH IMAGE ""[^""]*""\s*$", "", RegexOptions.Multiline);
            return stripped.Trim();
        }

        /// <summary>
        /// Only canonical route types are listed here, without aliases or connector codes.
        /// </summary>
        public static string GetAvailableTemplates()
        {
            var types = new List<string>(Templates.Keys);
            types.Sort();
            return string.Join(", ", types);
        }

        /// <summary>
        /// True when the route type (after alias resolution) belongs to the advanced appliance/plugin family.
        /// </summary>
        public static bool IsAdvancedRouteType(string? routeType)
            => !string.IsNullOrWhiteSpace(routeType)
               && AdvancedRouteTypes.Contains(ResolveCanonicalType(routeType.Trim()));

        /// <summary>
        /// Ordinal ordering gives a culture-independent list.
        /// </summary>
        public static string[] GetAdvancedRouteTypes()
            => AdvancedRouteTypes.OrderBy(t => t, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Licence tier for an exported template: a template with more than 100 events is Enterprise, more than 24 is
        /// Growth, anything smaller is whatever the route type requires (advanced → Growth, else Community).
        /// Returns null when the type has no template.
        /// </summary>
        public static TemplateLicensing? GetTemplateLicensing(string? templateType)
        {
            var template = GetTemplate(templateType);
            if (template is null) return null;

            // The base type comes from the requested key, so a connector template whose
            // DEFINE_TYPE names an advanced type is treated as advanced. Unknown or null base
            // types count as not advanced.
            var advanced = IsAdvancedRouteType(GetTemplateBaseType(templateType));
            // Events are only counted for connector templates (>100 = Enterprise, >24 = Growth).
            int? eventCount = IsConnectorTemplate(templateType) ? CountTemplateEvents(template) : null;

            // This baseline applies whenever the event count does not push the tier higher.
            var tier = advanced ? "Growth" : "Community";
            // eventCount is null for non-connector templates, and a lifted comparison against null
            // is false, so those keep the baseline tier. For connectors, 101 events gives
            // Enterprise, 100 or 25 give Growth, and 24 falls back to the baseline.
            if (eventCount > 100) tier = "Enterprise";
            else if (eventCount > 24) tier = "Growth";

            // Only the Community tier maps to the community licence. Growth and Enterprise,
            // whether they come from the advanced family or the event count, both report the
            // licensed value.
            return new TemplateLicensing(tier == "Community" ? LicenseCommunity : LicenseLicensed, tier, advanced, eventCount);
        }

        public static string[] GetRequiredSecrets(string? template)
        {
            // Null or empty templates need no secrets and return an empty array, never null.
            if (string.IsNullOrEmpty(template))
                return Array.Empty<string>();

            // Distinct keeps first-appearance order and compares names case-sensitively.
            // "@secret(Key)" and "@secret(KEY)" are therefore two entries, while a repeated name
            // is listed once.
            return SecretReferenceRegex.Matches(template)
                .Select(m => m.Groups["name"].Value)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>An event in a template is every <c>ADD EVENT ...</c> block that carries a
        /// <c>WITH SOURCE_TOPIC</c> or <c>WITH EVERY</c> line.</summary>
        internal static int CountTemplateEvents(string template)
        {
            // An empty or trigger-free template counts 0. This keeps the connector tier at the
            // baseline.
            int count = 0;
            bool inEventBlock = false;
            bool hasSourceTopic = false;

            foreach (var rawLine in template.Split('\n'))
            {
                // Trim also strips a trailing carriage return, so templates with CRLF line endings
                // count the same as LF ones.
                var line = rawLine.Trim();
                // Any ADD line closes the current block. Only an ADD EVENT block can be counted,
                // and the source flag resets for each new block.
                if (line.StartsWith("ADD ", StringComparison.Ordinal))
                {
                    // A block is counted when the next ADD starts or the text ends. For example,
                    // "ADD EVENT a\nWITH EVERY 5s\nADD EVENT b" counts 1, because b has no trigger
                    // line.
                    if (inEventBlock && hasSourceTopic) count++;
                    inEventBlock = line.StartsWith("ADD EVENT ", StringComparison.Ordinal);
                    hasSourceTopic = false;
                }
                else if (inEventBlock && (line.StartsWith("WITH SOURCE_TOPIC ", StringComparison.Ordinal)
                                          || line.StartsWith("WITH EVERY ", StringComparison.Ordinal)))
                {
                    hasSourceTopic = true;
                }
            }
            // The final block has no following ADD line to close it, so it is counted here.
            if (inEventBlock && hasSourceTopic) count++;

            return count;
        }

        /// <summary>
        /// Null or blank input returns false rather than throwing.
        /// </summary>
        public static bool HasTemplate(string? routeType)
        {
            if (string.IsNullOrWhiteSpace(routeType)) return false;
            // This uses the same resolution and the same two dictionaries as GetTemplate.
            // HasTemplate is true exactly when GetTemplate would return a template.
            var canonical = ResolveCanonicalType(routeType);
            return Templates.ContainsKey(canonical) ||
                   ConnectorTemplates.ContainsKey(canonical);
        }
    }
}
