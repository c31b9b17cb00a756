/*
 * Checks the settings of media, AI and industrial-protocol routes before they are used, and
 * reports every problem it finds rather than stopping at the first. Each validator receives the
 * route and a shared CommandResult and sets Success to true at the start. It then looks up its
 * named block in route.Configs by a case-insensitive ConfigType match and checks that block's
 * string Settings. For each failed check it appends one message to Errors and sets Success to
 * false, so a single call can report several problems. Errors is never cleared here, so messages
 * already in a reused result stay in place. Optional keys are checked only when present, but keys
 * read through GetValueOrDefault are checked against their default when absent. The agent
 * validator works differently: it delegates to AgentDefinition.FromRoute and turns the
 * ArgumentException it throws into an error.
 */
using TalroTix.LOT;
using TalroTix.Commands;
using MQTTnet;
using MQTTnet.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using MQTTnet.Internal;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;
using MQTTnet.Protocol;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace TalroTix.Routes
{
    public static partial class RouteHandler 
    {
        /// <summary>
        /// Validates the audio input route configuration, ensuring all required properties are present and valid.
        /// </summary>
        private static void ValidateAudioInputRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // From here on, Success is only ever set to false, so a later passing check can never
            // undo an earlier failure.
            result.Success = true;
            
            // Check if AUDIO_INPUT_CONFIG is present
            RouteConfig audioInputConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("AUDIO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault takes only the first block whose type matches, in any letter case,
            // and any duplicate blocks are ignored.
            if (audioInputConfig == null)
            {
                result.Errors.Add("Missing AUDIO_INPUT_CONFIG block.");
                result.Success = false;
                // Returns early because every later check reads Settings from the block that was
                // not found.
                return;
            }

            // Validate SOURCE
            if (!audioInputConfig.Settings.ContainsKey("SOURCE") || string.IsNullOrWhiteSpace(audioInputConfig.Settings["SOURCE"]))
            {
                // A SOURCE key that is absent, empty or only whitespace fails in the same way, and
                // the remaining checks still run.
                result.Errors.Add("Missing required parameter 'SOURCE' in AUDIO_INPUT_CONFIG.");
                result.Success = false;
            }

            // Validate SAMPLE_RATE
            if (audioInputConfig.Settings.ContainsKey("SAMPLE_RATE"))
            {
                // SAMPLE_RATE is optional, but when present it must parse as an int within
                // 8000..48000 inclusive. For example, "44100" passes, while "96000" and "44.1k"
                // both fail.
                if (!int.TryParse(audioInputConfig.Settings["SAMPLE_RATE"], out int sampleRate) || sampleRate < 8000 || sampleRate > 48000)
                {
                    result.Errors.Add("SAMPLE_RATE must be a valid integer between 8000 and 48000.");
                    result.Success = false;
                }
            }

            // Validate CHANNELS
            if (audioInputConfig.Settings.ContainsKey("CHANNELS"))
            {
                // Only "1" or "2" pass, so "0", "3" or a blank value is rejected.
                if (!int.TryParse(audioInputConfig.Settings["CHANNELS"], out int channels) || (channels != 1 && channels != 2))
                {
                    result.Errors.Add("CHANNELS must be 1 (mono) or 2 (stereo).");
                    result.Success = false;
                }
            }

            // Validate CHUNK_MS
            if (audioInputConfig.Settings.ContainsKey("CHUNK_MS"))
            {
                // The inclusive range is 20..1000 ms, so "10" fails and "20" passes.
                if (!int.TryParse(audioInputConfig.Settings["CHUNK_MS"], out int chunkMs) || chunkMs < 20 || chunkMs > 1000)
                {
                    result.Errors.Add("CHUNK_MS must be a valid integer between 20 and 1000.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Validates the video output route configuration, ensuring all required properties are present and valid.
        /// </summary>
        private static void ValidateVideoOutputRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Follows the same pattern as the audio validator: the result starts successful, and a
            // missing block stops the method early.
            result.Success = true;

            RouteConfig videoOutputConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_OUTPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (videoOutputConfig == null)
            {
                result.Errors.Add("Missing VIDEO_OUTPUT_CONFIG block.");
                result.Success = false;
                // Without the block there are no Settings to inspect, so none of the checks below
                // can run.
                return;
            }

            // Validate SOURCE_TOPIC
            if (!videoOutputConfig.Settings.ContainsKey("SOURCE_TOPIC") || string.IsNullOrWhiteSpace(videoOutputConfig.Settings["SOURCE_TOPIC"]))
            {
                // SOURCE_TOPIC is checked only for being present and not blank; its content is not
                // checked.
                result.Errors.Add("Missing required parameter 'SOURCE_TOPIC' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }

            // Validate OUTPUT_PROTOCOL
            if (!videoOutputConfig.Settings.ContainsKey("OUTPUT_PROTOCOL") || string.IsNullOrWhiteSpace(videoOutputConfig.Settings["OUTPUT_PROTOCOL"]))
            {
                result.Errors.Add("Missing required parameter 'OUTPUT_PROTOCOL' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }
            else
            {
                // Upper-casing makes the match case-insensitive, so "rtsp" passes. The error
                // message shows the upper-cased form of the value.
                string protocol = videoOutputConfig.Settings["OUTPUT_PROTOCOL"].ToUpper();
                string[] validProtocols = { "HTTP", "RTSP", "UDP", "TCP" };
                // The match is exact after upper-casing and nothing is trimmed, so " HTTP" with a
                // leading space is rejected.
                if (!validProtocols.Contains(protocol))
                {
                    result.Errors.Add($"Unsupported OUTPUT_PROTOCOL '{protocol}'. Supported protocols: {string.Join(", ", validProtocols)}");
                    result.Success = false;
                }
            }

            // Validate OUTPUT_PATH
            if (!videoOutputConfig.Settings.ContainsKey("OUTPUT_PATH") || string.IsNullOrWhiteSpace(videoOutputConfig.Settings["OUTPUT_PATH"]))
            {
                // OUTPUT_PATH only has to be non-blank, and its format is not checked against the
                // chosen protocol.
                result.Errors.Add("Missing required parameter 'OUTPUT_PATH' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Validates the barcode route config specifically.
        /// Ensures barcode-specific configurations and properties are valid.
        /// </summary>
        private static void ValidateBarcodeRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // The BARCODE_CONFIG block only has to exist, and its Settings are not inspected. The
            // real requirement falls on the route's mappings.
            result.Success = true;

            RouteConfig barcodeConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("BARCODE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (barcodeConfig == null)
            {
                result.Errors.Add("Missing BARCODE_CONFIG block.");
                result.Success = false;
                return;
            }

            // This flag records whether at least one mapping declares a usable MODE.
            bool hasValidMode = false;

            // The loop stops at the first mapping whose MODE is DECODE or ENCODE in any letter
            // case. Other mappings with other modes, or with no MODE at all, are not reported on
            // their own.
            foreach (var mapping in route.Mappings)
            {
                if (mapping.Settings.ContainsKey("MODE"))
                {
                    string mode = mapping.Settings["MODE"].ToUpper();
                    if (mode == "DECODE" || mode == "ENCODE")
                    {
                        hasValidMode = true;
                        break;
                    }
                }
            }

            // This single error is raised when no mapping qualifies, and that includes a route
            // with no mappings at all.
            if (!hasValidMode)
            {
                result.Errors.Add($"No valid events found in connector {route.Name}. Events must have MODE parameter set to 'DECODE' or 'ENCODE'");
                result.Success = false;
            }
        }

        /// <summary>
        /// Validates the MCP (Model Context Protocol) route configuration specifically.
        /// Ensures client properties, server startup args, and reconnect configurations are valid.
        /// </summary>
        private static void ValidateMcpRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // A missing MCP_CONFIG block stops validation early. Otherwise the transport and
            // reconnect settings are checked one after another.
            result.Success = true;

            RouteConfig mcpConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mcpConfig == null)
            {
                result.Errors.Add("Missing MCP_CONFIG block.");
                result.Success = false;
                return;
            }

            // 1. Check MCP_CONFIG required settings
            bool hasServerUrl = mcpConfig.Settings.ContainsKey("SERVER_URL") && !string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_URL"]);

            // A non-blank SERVER_URL selects the URL transport and makes SERVER_COMMAND and
            // SERVER_ARGUMENTS unnecessary. The URL's format is not checked.
            if (!hasServerUrl)
            {
                // When there is no SERVER_URL, both SERVER_COMMAND and SERVER_ARGUMENTS must be
                // non-blank, and each one that is missing adds its own error.
                if (!mcpConfig.Settings.ContainsKey("SERVER_COMMAND") || string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_COMMAND"]))
                {
                    result.Errors.Add("Missing required parameter 'SERVER_COMMAND' in MCP_CONFIG (or use 'SERVER_URL' for HTTP/SSE transport).");
                    result.Success = false;
                }

                if (!mcpConfig.Settings.ContainsKey("SERVER_ARGUMENTS") || string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_ARGUMENTS"]))
                {
                    result.Errors.Add("Missing required parameter 'SERVER_ARGUMENTS' in MCP_CONFIG (or use 'SERVER_URL' for HTTP/SSE transport).");
                    result.Success = false;
                }
            }

            // CLIENT_NAME is optional, and an absent or empty name passes. A 100-character name
            // passes, but 101 characters fails.
            string clientName = mcpConfig.Settings.GetValueOrDefault("CLIENT_NAME", "");
            if (!string.IsNullOrEmpty(clientName) && clientName.Length > 100)
            {
                result.Errors.Add("CLIENT_NAME parameter is too long (max 100 characters).");
                result.Success = false;
            }

            // An absent key defaults to "30" and so passes. A present value must parse to an int
            // greater than zero, so "0" or "-5" fails.
            string connTimeoutStr = mcpConfig.Settings.GetValueOrDefault("CONNECTION_TIMEOUT", "30");
            if (!int.TryParse(connTimeoutStr, out int connTimeout) || connTimeout <= 0)
            {
                result.Errors.Add("CONNECTION_TIMEOUT must be a positive integer.");
                result.Success = false;
            }

            // Defaults to "5" when absent, and the same positive-integer rule as
            // CONNECTION_TIMEOUT applies.
            string reconnDelayStr = mcpConfig.Settings.GetValueOrDefault("RECONNECT_DELAY", "5");
            if (!int.TryParse(reconnDelayStr, out int reconnDelay) || reconnDelay <= 0)
            {
                result.Errors.Add("RECONNECT_DELAY must be a positive integer.");
                result.Success = false;
            }

            // Defaults to "10" when absent, so "0" attempts is rejected rather than read as "never
            // reconnect".
            string maxReconnAttemptsStr = mcpConfig.Settings.GetValueOrDefault("MAX_RECONNECT_ATTEMPTS", "10");
            if (!int.TryParse(maxReconnAttemptsStr, out int maxReconnAttempts) || maxReconnAttempts <= 0)
            {
                result.Errors.Add("MAX_RECONNECT_ATTEMPTS must be a positive integer.");
                result.Success = false;
            }

            // bool.TryParse accepts "true" or "false" in any letter case, so "yes" or "1" fails.
            // The parsed value itself is not used.
            string autoReconnStr = mcpConfig.Settings.GetValueOrDefault("AUTO_RECONNECT", "true");
            if (!bool.TryParse(autoReconnStr, out bool autoReconn))
            {
                result.Errors.Add("AUTO_RECONNECT must be 'true' or 'false'.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Validates the LLM (Large Language Model) route configuration specifically.
        /// Ensures model definition, endpoint base URL, generation parameters, and token limits are valid.
        /// </summary>
        private static void ValidateLlmRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Only the MODEL key is required. BASE_URL, TEMPERATURE and MAX_TOKENS are either
            // optional or fall back to a default.
            result.Success = true;

            // Finds the block with the same case-insensitive match used by the other validators; a
            // missing block returns early with a single error.
            RouteConfig llmConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("LLM_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (llmConfig == null)
            {
                result.Errors.Add("Missing LLM_CONFIG block.");
                result.Success = false;
                return;
            }

            // 1. Check LLM_CONFIG required settings
            if (!llmConfig.Settings.ContainsKey("MODEL") || string.IsNullOrWhiteSpace(llmConfig.Settings["MODEL"]))
            {
                // MODEL must be non-blank, but its name is not checked against any list.
                result.Errors.Add("Missing required parameter 'MODEL' in LLM_CONFIG.");
                result.Success = false;
            }

            // An absent BASE_URL falls back to a local address and passes, and an empty value
            // skips the check. A relative value such as "/v1" fails, because it must parse as an
            // absolute URI.
            string baseUrl = llmConfig.Settings.GetValueOrDefault("BASE_URL", "http://localhost:11434");
            if (!string.IsNullOrEmpty(baseUrl) && !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            {
                result.Errors.Add("BASE_URL parameter must be a valid URL.");
                result.Success = false;
            }

            // Parsing uses the invariant culture, so "0.7" is read the same way on any machine
            // locale. The range 0..2 is inclusive, so "2" passes and "2.1" fails.
            if (llmConfig.Settings.TryGetValue("TEMPERATURE", out string tempStr))
            {
                if (!double.TryParse(tempStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double temp) || temp < 0.0 || temp > 2.0)
                {
                    result.Errors.Add("TEMPERATURE parameter must be a number between 0 and 2.");
                    result.Success = false;
                }
            }

            // MAX_TOKENS must be at least 1, and no upper limit is applied.
            if (llmConfig.Settings.TryGetValue("MAX_TOKENS", out string maxToksStr))
            {
                if (!int.TryParse(maxToksStr, out int maxToks) || maxToks < 1)
                {
                    result.Errors.Add("MAX_TOKENS parameter must be a positive integer.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Validates the Agent route configuration specifically.
        /// Builds the agent definition from the route so that invalid
        /// configuration is reported at authoring time.
        /// </summary>
        private static void ValidateAgentDefinition(RouteProvider route, CommandResult result)
        {
            // No config block is looked up here. Building the definition is the whole check, and
            // the built object is discarded. Only ArgumentException is caught, so any other
            // exception thrown by FromRoute propagates to the caller.
            try
            {
                // AgentDefinition.FromRoute throws ArgumentException for an
                // invalid configuration.
                Agents.Definition.AgentDefinition.FromRoute(route);
                // Success becomes true only if FromRoute returned without throwing.
                result.Success = true;
            }
            catch (ArgumentException ex)
            {
                result.Success = false;
                // The exception text becomes both the result's Message and its only added error.
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }
        }


        /// <summary>
        /// Validates Modbus adapter configuration parameters.
        /// </summary>
        internal static void ValidateModbusRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // This validator is internal, while most of the others in this class are private.
            result.Success = true;

            // Finds MODBUS_CONFIG with a case-insensitive match and returns early with a single
            // error if it is missing.
            RouteConfig modbusConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (modbusConfig == null)
            {
                result.Errors.Add("Missing MODBUS_CONFIG block.");
                result.Success = false;
                return;
            }

            // When CONNECTION_TYPE is absent, the route-based default from
            // ModbusClient.DefaultConnectionType is used. That default is evaluated on every call,
            // even when the key is present. The value is upper-cased, so "tcp" passes.
            string connType = modbusConfig.Settings.GetValueOrDefault("CONNECTION_TYPE", OT.ModbusClient.DefaultConnectionType(route)).ToUpper();
            
            // Any other type adds an error. Because neither branch below then runs, the address
            // and serial settings are not checked for that route.
            if (connType != "TCP" && connType != "SERIAL")
            {
                result.Errors.Add("CONNECTION_TYPE must be 'TCP' or 'SERIAL'.");
                result.Success = false;
            }

            // For TCP, either IP or HOST is enough as long as one of them is non-blank. PORT is
            // optional but must fall within 1..65535 when given.
            if (connType == "TCP")
            {
                bool hasIp = modbusConfig.Settings.ContainsKey("IP") && !string.IsNullOrWhiteSpace(modbusConfig.Settings["IP"]);
                bool hasHost = modbusConfig.Settings.ContainsKey("HOST") && !string.IsNullOrWhiteSpace(modbusConfig.Settings["HOST"]);
                if (!hasIp && !hasHost)
                {
                    result.Errors.Add("Missing required parameter 'IP' or 'HOST' for MODBUS_TCP connection.");
                    result.Success = false;
                }

                if (modbusConfig.Settings.TryGetValue("PORT", out string portStr))
                {
                    if (!int.TryParse(portStr, out int port) || port < 1 || port > 65535)
                    {
                        result.Errors.Add("PORT must be between 1 and 65535.");
                        result.Success = false;
                    }
                }
            }
            else if (connType == "SERIAL")
            {
                // For a serial connection COM_PORT is required. BAUD_RATE, when given, needs only
                // a lower bound of 300 and has no upper limit.
                if (!modbusConfig.Settings.ContainsKey("COM_PORT") || string.IsNullOrWhiteSpace(modbusConfig.Settings["COM_PORT"]))
                {
                    result.Errors.Add("Missing required parameter 'COM_PORT' for MODBUS_SERIAL connection.");
                    result.Success = false;
                }

                if (modbusConfig.Settings.TryGetValue("BAUD_RATE", out string baudStr))
                {
                    if (!int.TryParse(baudStr, out int baud) || baud < 300)
                    {
                        result.Errors.Add("BAUD_RATE must be at least 300.");
                        result.Success = false;
                    }
                }

                // An absent PARITY defaults to "NONE" and passes. A given value is matched against
                // this list after upper-casing, so "even" passes.
                string[] validParities = { "NONE", "ODD", "EVEN", "MARK", "SPACE" };
                string parity = modbusConfig.Settings.GetValueOrDefault("PARITY", "NONE").ToUpper();
                if (!validParities.Contains(parity))
                {
                    result.Errors.Add($"PARITY must be one of: {string.Join(", ", validParities)}.");
                    result.Success = false;
                }
            }

            // SLAVE_ID is checked for every connection type, including an invalid one.
            // byte.TryParse limits it to 0..255, so "256" or "-1" fails at the parse step.
            if (modbusConfig.Settings.TryGetValue("SLAVE_ID", out string slaveStr))
            {
                if (!byte.TryParse(slaveStr, out byte unit))
                {
                    result.Errors.Add("SLAVE_ID must be a valid number (0-255 for TCP, 1-247 for Serial).");
                    result.Success = false;
                }
                else
                {
                    // For any type other than TCP the narrower range 1..247 applies, so 0 and
                    // 248..255 fail, while on TCP any byte passes.
                    if (connType != "TCP" && (unit < 1 || unit > 247))
                    {
                        result.Errors.Add("SLAVE_ID must be between 1 and 247 for Serial connections.");
                        result.Success = false;
                    }
                }
            }

        }

        /// <summary>
        /// Validates Siemens S7 adapter configuration parameters.
        /// </summary>
        private static void ValidateSiemensS7RouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Only IP is required here. CPU_TYPE and CONNECTION_TYPE fall back to defaults, and
            // RACK and SLOT are checked only when present.
            result.Success = true;

            // Looks up S7_CONFIG case-insensitively and returns early with a single error if it is
            // missing.
            RouteConfig s7Config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (s7Config == null)
            {
                result.Errors.Add("Missing S7_CONFIG block.");
                result.Success = false;
                return;
            }

            // IP
            if (!s7Config.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(s7Config.Settings["IP"]))
            {
                // IP only has to be non-blank, and its address format is not checked.
                result.Errors.Add("Missing required parameter 'IP' in S7_CONFIG.");
                result.Success = false;
            }

            // CPU_TYPE
            string cpuType = s7Config.Settings.GetValueOrDefault("CPU_TYPE", "S71200").ToUpper();
            // An absent CPU_TYPE defaults to "S71200". Both the hyphenated and plain spellings are
            // accepted for the 1200 and 1500 families only, so "S7-300" fails while "s7300" passes
            // after upper-casing.
            string[] validCpuTypes = { "S7200", "S7300", "S7400", "S71200", "S7-1200", "S71500", "S7-1500" };
            if (!validCpuTypes.Contains(cpuType))
            {
                result.Errors.Add($"CPU_TYPE must be one of: {string.Join(", ", validCpuTypes)}.");
                result.Success = false;
            }

            // RACK
            if (s7Config.Settings.TryGetValue("RACK", out string rackStr))
            {
                // RACK must fit in a short and be at least 0, so "40000" fails at the parse step
                // and "-1" fails on the range check.
                if (!short.TryParse(rackStr, out short rack) || rack < 0)
                {
                    result.Errors.Add("RACK must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // SLOT
            if (s7Config.Settings.TryGetValue("SLOT", out string slotStr))
            {
                // SLOT follows the same short, non-negative rule as RACK.
                if (!short.TryParse(slotStr, out short slot) || slot < 0)
                {
                    result.Errors.Add("SLOT must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // CONNECTION_TYPE
            string connType = s7Config.Settings.GetValueOrDefault("CONNECTION_TYPE", "PG").ToUpper();
            // An absent CONNECTION_TYPE defaults to "PG". Both "S7BASIC" and "S7_BASIC" are
            // accepted spellings.
            string[] validConnTypes = { "PG", "OP", "S7BASIC", "S7_BASIC" };
            if (!validConnTypes.Contains(connType))
            {
                result.Errors.Add($"CONNECTION_TYPE must be one of: {string.Join(", ", validConnTypes)}.");
                result.Success = false;
            }

        }

        /// <summary>
        /// Validates EtherNet/IP route configuration parameters.
        /// </summary>
        internal static void ValidateEthernetIPRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Connection settings are checked first, and the tag definitions in every mapping are
            // checked afterwards.
            result.Success = true;

            // Either block name is accepted, and whichever matching block comes first in Configs
            // is used.
            RouteConfig eipConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("EIP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (eipConfig == null)
            {
                result.Errors.Add("Missing ETHERNETIP_CONFIG (or EIP_CONFIG) block.");
                result.Success = false;
                return;
            }
            // IP is required and must be non-blank.
            if (!eipConfig.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(eipConfig.Settings["IP"]))
            {
                result.Errors.Add("Missing required parameter 'IP' in ETHERNETIP_CONFIG.");
                result.Success = false;
            }
            // PORT is optional but must fall within 1..65535 when present.
            if (eipConfig.Settings.TryGetValue("PORT", out string portStr))
            {
                if (!int.TryParse(portStr, out int port) || port < 1 || port > 65535)
                {
                    result.Errors.Add("PORT must be a valid port number (1-65535).");
                    result.Success = false;
                }
            }

            // POLLING_MS only needs to be at least 1, and no upper limit is applied.
            if (eipConfig.Settings.TryGetValue("POLLING_MS", out string pollingMsStr))
            {
                if (!int.TryParse(pollingMsStr, out int pollingMs) || pollingMs < 1)
                {
                    result.Errors.Add("POLLING_MS must be a positive integer.");
                    result.Success = false;
                }
            }

            if (eipConfig.Settings.TryGetValue("IO_MODE", out string ioModeStr))
            {
                // Unlike most checks in this class, the value is trimmed and upper-cased with the
                // invariant culture, so " implicit " passes. A null value leaves mode null, which
                // fails.
                string mode = ioModeStr?.Trim().ToUpperInvariant();
                if (mode != "EXPLICIT" && mode != "IMPLICIT")
                {
                    result.Errors.Add("IO_MODE must be EXPLICIT or IMPLICIT.");
                    result.Success = false;
                }
                // The size and RPI keys are checked only in IMPLICIT mode. Under EXPLICIT or an
                // invalid mode, any values given for them are not checked.
                if (mode == "IMPLICIT")
                {
                    if (eipConfig.Settings.TryGetValue("INPUT_SIZE", out string inSizeStr))
                    {
                        // Each size is an int within 1..65535 inclusive, so "0" or "70000" fails.
                        if (!int.TryParse(inSizeStr, out int inSize) || inSize < 1 || inSize > 65535)
                        {
                            result.Errors.Add("INPUT_SIZE must be a positive integer (1-65535).");
                            result.Success = false;
                        }
                    }

                    if (eipConfig.Settings.TryGetValue("OUTPUT_SIZE", out string outSizeStr))
                    {
                        if (!int.TryParse(outSizeStr, out int outSize) || outSize < 1 || outSize > 65535)
                        {
                            result.Errors.Add("OUTPUT_SIZE must be a positive integer (1-65535).");
                            result.Success = false;
                        }
                    }

                    if (eipConfig.Settings.TryGetValue("RPI", out string rpiStr))
                    {
                        // Any parsed int of at least 1000 passes, for example 100000 for 100 ms. A
                        // value beyond the int range fails at the parse step instead.
                        if (!int.TryParse(rpiStr, out int rpi) || rpi < 1000 || rpi > int.MaxValue)
                        {
                            result.Errors.Add("RPI must be in microseconds (e.g. 100000 for 100ms), between 1000 and 2147483647.");
                            result.Success = false;
                        }
                    }
                }
            }

            // Tag checks run for every mapping whatever the IO_MODE, and they still run after
            // connection errors have been recorded.
            foreach (var mapping in route.Mappings)
            {
                // A mapping whose Tags is null is skipped rather than reported.
                if (mapping.Tags == null) continue;
                foreach (OT.OTTag ott in mapping.Tags)
                {
                    // DATETIME tags are rejected outright, and a join check may still add further
                    // errors for the same tag.
                    if (ott.DataType == OT.OTDataType.DATETIME)
                    {
                        result.Errors.Add($"TAG '{ott.Name}' in MAPPING '{mapping.Name}': DATETIME is not supported on ETHERNETIP.");
                        result.Success = false;
                    }

                    // With join enabled, class and attribute IDs must be greater than 0 and the
                    // instance ID at least 0. The Specified flags tell a key that was never set
                    // apart from one explicitly set to 0.
                    if (ott.EnableJoinAttribute)
                    {
                        string tagCtx = $"TAG '{ott.Name}' in MAPPING '{mapping.Name}'";
                        
                        if (!ott.JoinClassIdSpecified || ott.JoinClassId <= 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_CLASS_ID is missing or <= 0.");
                            result.Success = false;
                        }

                        if (!ott.JoinInstanceIdSpecified)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_INSTANCE_ID is missing.");
                            result.Success = false;
                        }
                        else if (ott.JoinInstanceId < 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_INSTANCE_ID must be >= 0.");
                            result.Success = false;
                        }

                        if (!ott.JoinAttributeIdSpecified || ott.JoinAttributeId <= 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_ATTRIBUTE_ID is missing or <= 0.");
                            result.Success = false;
                        }

                        if (!ott.JoinLengthSpecified || ott.JoinLength <= 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_LENGTH must be > 0.");
                            result.Success = false;
                        }

                        // A LENGTH of 0 or below counts as 1 byte. For example, INT16 with LENGTH
                        // 0 and JOIN_LENGTH 1 gives 1 + 1 = 2 and passes, while INT32 with LENGTH
                        // 2 and JOIN_LENGTH 1 gives 3 instead of 4 and fails.
                        int primaryLen = Math.Max(ott.Length, 1);
                        int totalResponseLen = primaryLen + ott.JoinLength;
                        
                        // A width of 0 means the type has no fixed width in the map, and for those
                        // types the sum check below is skipped.
                        int expectedTypeWidth = GetExpectedJoinTypeWidth(ott.DataType);
                        // Skip the length check for BIT tags with BitAddress
                        bool isBitInWord = (ott.DataType == OT.OTDataType.BIT && ott.BitAddress >= 0);
    
                        // The sum uses JOIN_LENGTH even when it was already reported as invalid
                        // above, so one tag can add several errors.
                        if (expectedTypeWidth > 0 && !isBitInWord && totalResponseLen != expectedTypeWidth)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true and LENGTH ({primaryLen}) + JOIN_LENGTH ({ott.JoinLength}) = {totalResponseLen}, " +
                                             $"but DATA_TYPE {ott.DataType} requires {expectedTypeWidth} bytes total. " +
                                             $"Set WITH LENGTH and WITH JOIN_LENGTH so they sum to {expectedTypeWidth}.");
                            result.Success = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps an OT data type to its expected byte length in the response frame.
        /// </summary>
        private static int GetExpectedJoinTypeWidth(OT.OTDataType dataType)
        {
            // Widths are given in bytes: 2 for the 16-bit types, 4 for the 32-bit types including
            // FLOAT, TIME and TOD, and 8 for the 64-bit types including DOUBLE. Every other type
            // yields 0, which the EtherNet/IP validator takes to mean the length-sum check does
            // not apply.
            return dataType switch
            {
                OT.OTDataType.INT16 => 2,
                OT.OTDataType.UINT16 => 2,
                OT.OTDataType.WORD => 2,
                OT.OTDataType.INT32 => 4,
                OT.OTDataType.UINT32 => 4,
                OT.OTDataType.DWORD => 4,
                OT.OTDataType.FLOAT => 4,
                OT.OTDataType.TIME => 4,
                OT.OTDataType.TOD => 4,
                OT.OTDataType.INT64 => 8,
                OT.OTDataType.UINT64 => 8,
                OT.OTDataType.LWORD => 8,
                OT.OTDataType.DOUBLE => 8,
                _ => 0,
            };
        }

        /// <summary>
        /// Validates OPC UA route configuration parameters.
        /// </summary>
        private static void ValidateOpcUaRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Only ENDPOINT_URL is required. Every other key is checked only when present, and
            // there are no defaults.
            result.Success = true;

            // Either block name is accepted, and the first matching block in Configs is used.
            RouteConfig opcConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) || 
                c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (opcConfig == null)
            {
                result.Errors.Add("Missing OPCUA_CONFIG (or OPC_UA_CONFIG) block.");
                result.Success = false;
                return;
            }

            // ENDPOINT_URL
            if (!opcConfig.Settings.ContainsKey("ENDPOINT_URL") || string.IsNullOrWhiteSpace(opcConfig.Settings["ENDPOINT_URL"]))
            {
                // ENDPOINT_URL only has to be non-blank; it is not parsed as a URI.
                result.Errors.Add("Missing required parameter 'ENDPOINT_URL' in OPCUA_CONFIG.");
                result.Success = false;
            }

            // AUTH_MODE (0=Anonymous, 1=UserPassword, 2=Certificate)
            if (opcConfig.Settings.TryGetValue("AUTH_MODE", out string authModeStr))
            {
                // Values such as "3" or "-1" fail the 0..2 range check.
                if (!int.TryParse(authModeStr, out int authMode) || authMode < 0 || authMode > 2)
                {
                    result.Errors.Add("AUTH_MODE must be 0 (Anonymous), 1 (UserPassword), or 2 (Certificate).");
                    result.Success = false;
                }
            }

            if (opcConfig.Settings.TryGetValue("SECURITY_POLICY", out string secPolicyStr))
            {
                // Whether a value is valid is decided by OpcUaClient.TryParseSecurityPolicy, and
                // only its success matters because the parsed policy is discarded.
                if (!OT.OpcUaClient.TryParseSecurityPolicy(secPolicyStr, out _))
                {
                    result.Errors.Add("SECURITY_POLICY must be one of: 0 None, 1 Basic128Rsa15, 2 Basic256, 3 Basic256Sha256, 4 Aes128_Sha256_RsaOaep, 5 Aes256_Sha256_RsaPss (number or name).");
                    result.Success = false;
                }
            }

            if (opcConfig.Settings.TryGetValue("MESSAGE_SECURITY", out string msgSecStr))
            {
                // Validity is likewise decided by OpcUaClient.TryParseMessageSecurity, and only
                // the success flag is used.
                if (!OT.OpcUaClient.TryParseMessageSecurity(msgSecStr, out _))
                {
                    result.Errors.Add("MESSAGE_SECURITY must be one of: 0 None, 1 Sign, 2 SignAndEncrypt (number or name).");
                    result.Success = false;
                }
            }

            // TIMEOUT
            if (opcConfig.Settings.TryGetValue("TIMEOUT", out string timeoutStr))
            {
                // TIMEOUT has a floor of 1000 ms, so "500" fails, and no upper limit is applied.
                if (!int.TryParse(timeoutStr, out int timeout) || timeout < 1000)
                {
                    result.Errors.Add("TIMEOUT must be at least 1000 milliseconds.");
                    result.Success = false;
                }
            }

            // CONNECTION_TIMEOUT
            if (opcConfig.Settings.TryGetValue("CONNECTION_TIMEOUT", out string connTimeoutStr))
            {
                // CONNECTION_TIMEOUT only needs to be at least 1, unlike TIMEOUT, which needs at
                // least 1000.
                if (!int.TryParse(connTimeoutStr, out int connTimeout) || connTimeout < 1)
                {
                    result.Errors.Add("CONNECTION_TIMEOUT must be a positive integer.");
                    result.Success = false;
                }
            }

            // READ_WRITE_TIMEOUT
            if (opcConfig.Settings.TryGetValue("READ_WRITE_TIMEOUT", out string rwTimeoutStr))
            {
                // READ_WRITE_TIMEOUT has the same at-least-1 rule.
                if (!int.TryParse(rwTimeoutStr, out int rwTimeout) || rwTimeout < 1)
                {
                    result.Errors.Add("READ_WRITE_TIMEOUT must be a positive integer.");
                    result.Success = false;
                }
            }

            // RETRY_ATTEMPTS
            if (opcConfig.Settings.TryGetValue("RETRY_ATTEMPTS", out string retryAttemptsStr))
            {
                // RETRY_ATTEMPTS allows 0, which no other count in this method does; only negative
                // or non-numeric values fail.
                if (!int.TryParse(retryAttemptsStr, out int retryAttempts) || retryAttempts < 0)
                {
                    result.Errors.Add("RETRY_ATTEMPTS must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // RETRY_TIME_SECONDS
            if (opcConfig.Settings.TryGetValue("RETRY_TIME_SECONDS", out string retryTimeStr))
            {
                // RETRY_TIME_SECONDS must be at least 1, so "0" fails.
                if (!int.TryParse(retryTimeStr, out int retryTime) || retryTime < 1)
                {
                    result.Errors.Add("RETRY_TIME_SECONDS must be a positive integer.");
                    result.Success = false;
                }
            }
        }
    }
}
