/*
 * Checks the configuration of six connector kinds before a route is used: Modbus client, Siemens
 * S7, EtherNet/IP, OPC UA client, embedded OPC UA server and embedded Modbus server. Each
 * validator finds its block in route.Configs by a case-insensitive ConfigType match. It sets
 * result.Success to true, then, for every broken rule, adds a message to result.Errors and sets
 * Success to false, so one call reports every problem rather than the first. Only a missing block
 * ends a call early. Most optional keys are checked only when present. The EtherNet/IP and both
 * server validators also walk route.Mappings and their tags, and the server validators add
 * non-fatal notes to result.Warnings.
 */
using TalroTix.Routes;
using TalroTix.Commands;
using TalroTix.LOT;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Validates Modbus route configuration
        /// </summary>
        internal static void ValidateModbusRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Success is overwritten to true here, so a false left on the result by an earlier
            // call is discarded, while messages already in result.Errors stay; each failed rule
            // below sets it back to false.
            result.Success = true;

            // Find MODBUS_CONFIG block
            var modbusConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));
            // Only the first block whose ConfigType matches in any letter case is examined, and
            // any later MODBUS_CONFIG block is ignored. With no block nothing else can be checked,
            // so the method returns after this single error.
            if (modbusConfig == null)
            {
                result.Errors.Add("Missing MODBUS_CONFIG block.");
                result.Success = false;
                return;
            }

            // Get CONNECTION_TYPE
            var connectionType = modbusConfig.Settings.GetValueOrDefault("CONNECTION_TYPE", 
                TalroTix.Routes.OT.ModbusClient.DefaultConnectionType(route)).ToUpper();

            // Validate CONNECTION_TYPE
            if (connectionType != "TCP" && connectionType != "SERIAL")
            {
                // When CONNECTION_TYPE is absent, the value comes from
                // ModbusClient.DefaultConnectionType(route) before upper-casing. Any other value,
                // for example "udp", fails here and matches neither branch below, so only SLAVE_ID
                // is still checked for it.
                result.Errors.Add("CONNECTION_TYPE must be 'TCP' or 'SERIAL'.");
                result.Success = false;
            }

            // Validate based on connection type
            if (connectionType == "TCP")
            {
                // Validate TCP-specific parameters
                var hasIp = modbusConfig.Settings.ContainsKey("IP") && !string.IsNullOrWhiteSpace(modbusConfig.Settings["IP"]);
                // Either IP or HOST satisfies the address rule. A key that exists but holds only
                // whitespace counts as missing, so IP set to spaces with no HOST still produces
                // the error.
                var hasHost = modbusConfig.Settings.ContainsKey("HOST") && !string.IsNullOrWhiteSpace(modbusConfig.Settings["HOST"]);
                if (!hasIp && !hasHost)
                {
                    result.Errors.Add("Missing required parameter 'IP' or 'HOST' for MODBUS_TCP connection.");
                    result.Success = false;
                }
                // PORT is optional. When present it must parse as an int within 1..65535, so "0",
                // "70000" and "80a" each fail, and a non-numeric value never reaches the range
                // test because the parse comes first in the condition.
                if (modbusConfig.Settings.TryGetValue("PORT", out var portTcp) && 
                    (!int.TryParse(portTcp, out var port) || port < 1 || port > 65535))
                {
                    result.Errors.Add("PORT must be between 1 and 65535.");
                    result.Success = false;
                }
            }
            else if (connectionType == "SERIAL")
            {
                // Validate SERIAL-specific parameters
                if (!modbusConfig.Settings.ContainsKey("COM_PORT") || string.IsNullOrWhiteSpace(modbusConfig.Settings["COM_PORT"]))
                {
                    result.Errors.Add("Missing required parameter 'COM_PORT' for MODBUS_SERIAL connection.");
                    result.Success = false;
                }

                // BAUD_RATE is optional. When present, a non-numeric value or one below 300, such
                // as "299", fails; no upper limit is applied.
                if (modbusConfig.Settings.TryGetValue("BAUD_RATE", out var baudRate))
                {
                    if (!int.TryParse(baudRate, out var baud) || baud < 300)
                    {
                        result.Errors.Add("BAUD_RATE must be at least 300.");
                        result.Success = false;
                    }
                }

                // The same array drives both the membership test and the joined error text, so the
                // message always lists exactly the accepted names.
                var validParities = new[] { "NONE", "ODD", "EVEN", "MARK", "SPACE" };
                // A missing PARITY defaults to NONE and passes. A given value is upper-cased
                // first, so "even" is accepted.
                var parity = modbusConfig.Settings.GetValueOrDefault("PARITY", "NONE").ToUpper();
                if (!validParities.Contains(parity))
                {
                    result.Errors.Add($"PARITY must be one of: {string.Join(", ", validParities)}.");
                    result.Success = false;
                }
            }

            // Validate SLAVE_ID (common to both)
            if (modbusConfig.Settings.TryGetValue("SLAVE_ID", out var slaveIdStr))
            {
                // byte.TryParse limits the value to 0..255, so "256" or "-1" fail to parse and get
                // this general message rather than a range message.
                if (!byte.TryParse(slaveIdStr, out var slaveId))
                {
                    result.Errors.Add("SLAVE_ID must be a valid number (0-255 for TCP, 1-247 for Serial).");
                    result.Success = false;
                }
                else
                {
                    // Modbus TCP: slave ID ignored but typically 1
                    // Modbus Serial: slave ID 1-247
                    if (connectionType != "TCP" && (slaveId < 1 || slaveId > 247))
                    {
                        // The 1..247 range applies whenever the type is not TCP, which covers
                        // SERIAL and an invalid CONNECTION_TYPE alike. Under TCP any byte value,
                        // including 0, passes; under SERIAL "0" or "248" lands here.
                        result.Errors.Add("SLAVE_ID must be between 1 and 247 for Serial connections.");
                        result.Success = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// Validates Siemens S7 PLC route configuration
        /// </summary>
        private static void ValidateSiemensS7RouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            // Find S7_CONFIG block
            var s7Config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));
            // Only the name S7_CONFIG is recognised, with no alternative spelling. A missing block
            // returns after one error.
            if (s7Config == null)
            {
                result.Errors.Add("Missing S7_CONFIG block.");
                result.Success = false;
                return;
            }

            // Validate required IP
            if (!s7Config.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(s7Config.Settings["IP"]))
            {
                // IP is the one required key here. HOST is not accepted in its place, unlike the
                // Modbus client check.
                result.Errors.Add("Missing required parameter 'IP' in S7_CONFIG.");
                result.Success = false;
            }

            // Validate CPU_TYPE
            var cpuType = s7Config.Settings.GetValueOrDefault("CPU_TYPE", "S71200").ToUpper();
            // CPU_TYPE defaults to S71200 when absent. After upper-casing the match is exact, so
            // "s7-1500" passes while "S7 1500" with a space fails; the 1200 and 1500 entries are
            // each listed with and without a hyphen.
            var validCpuTypes = new[] { "S7200", "S7300", "S7400", "S71200", "S7-1200", "S71500", "S7-1500" };
            if (!validCpuTypes.Contains(cpuType))
            {
                result.Errors.Add($"CPU_TYPE must be one of: {string.Join(", ", validCpuTypes)}.");
                result.Success = false;
            }

            // Validate RACK
            if (s7Config.Settings.TryGetValue("RACK", out var rack))
            {
                // short.TryParse bounds RACK to the 16-bit signed range. "40000" fails to parse,
                // "-1" fails the sign test, and "0" passes.
                if (!short.TryParse(rack, out var rackNum) || rackNum < 0)
                {
                    result.Errors.Add("RACK must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // Validate SLOT
            if (s7Config.Settings.TryGetValue("SLOT", out var slot))
            {
                // SLOT follows the same rule as RACK. Beyond the short range it has no upper
                // bound.
                if (!short.TryParse(slot, out var slotNum) || slotNum < 0)
                {
                    result.Errors.Add("SLOT must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // Validate CONNECTION_TYPE
            var connType = s7Config.Settings.GetValueOrDefault("CONNECTION_TYPE", "PG").ToUpper();
            // CONNECTION_TYPE defaults to PG when absent; S7BASIC and S7_BASIC are both accepted
            // spellings of the same choice.
            var validConnTypes = new[] { "PG", "OP", "S7BASIC", "S7_BASIC" };
            if (!validConnTypes.Contains(connType))
            {
                result.Errors.Add($"CONNECTION_TYPE must be one of: {string.Join(", ", validConnTypes)}.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Validates EtherNet/IP (CIP) route configuration
        /// </summary>
        internal static void ValidateEthernetIPRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            // Either block name is accepted. If both exist, the first one in route.Configs order
            // is checked and the other is ignored.
            var eipConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("EIP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (eipConfig == null)
            {
                result.Errors.Add("Missing ETHERNETIP_CONFIG (or EIP_CONFIG) block.");
                result.Success = false;
                return;
            }

            if (!eipConfig.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(eipConfig.Settings["IP"]))
            {
                result.Errors.Add("Missing required parameter 'IP' in ETHERNETIP_CONFIG.");
                result.Success = false;
            }

            // PORT is optional and, when given, must parse as an int in 1..65535.
            if (eipConfig.Settings.TryGetValue("PORT", out var porStr))
            {
                if (!int.TryParse(porStr, out var port) || port < 1 || port > 65535)
                {
                    result.Errors.Add("PORT must be a valid port number (1-65535).");
                    result.Success = false;
                }
            }

            // POLLING_MS has only a lower bound, so "0" or "-5" fail while any larger int passes.
            if (eipConfig.Settings.TryGetValue("POLLING_MS", out var pollStr))
            {
                if (!int.TryParse(pollStr, out var poll) || poll < 1)
                {
                    result.Errors.Add("POLLING_MS must be a positive integer.");
                    result.Success = false;
                }
            }

            // IO_MODE is optional. When it is absent, none of the I/O checks run, including the
            // implicit size and RPI checks below.
            if (eipConfig.Settings.TryGetValue("IO_MODE", out var ioModeStr))
            {
                // Trimming and invariant upper-casing let " implicit " match. A null stored value
                // stays null and so fails the comparison below.
                var ioModeNorm = ioModeStr?.Trim().ToUpperInvariant();
                if (ioModeNorm != "EXPLICIT" && ioModeNorm != "IMPLICIT")
                {
                    result.Errors.Add("IO_MODE must be EXPLICIT or IMPLICIT.");
                    result.Success = false;
                }
                // INPUT_SIZE, OUTPUT_SIZE and RPI are examined only in IMPLICIT mode; under
                // EXPLICIT they are not checked even if present.
                if (ioModeNorm == "IMPLICIT")
                {
                    if (eipConfig.Settings.TryGetValue("INPUT_SIZE", out var inSizeStr))
                    {
                        // Each size must parse into 1..65535, so "0" or "70000" fail; OUTPUT_SIZE
                        // below uses the same range.
                        if (!int.TryParse(inSizeStr, out var inSize) || inSize < 1 || inSize > 65535)
                        {
                            result.Errors.Add("INPUT_SIZE must be a positive integer (1-65535).");
                            result.Success = false;
                        }
                    }

                    if (eipConfig.Settings.TryGetValue("OUTPUT_SIZE", out var outSizeStr))
                    {
                        if (!int.TryParse(outSizeStr, out var outSize) || outSize < 1 || outSize > 65535)
                        {
                            result.Errors.Add("OUTPUT_SIZE must be a positive integer (1-65535).");
                            result.Success = false;
                        }
                    }

                    if (eipConfig.Settings.TryGetValue("RPI", out var rpiStr))
                    {
                        // The floor is 1000 and the values are microseconds per the message.
                        // Anything above 2147483647 already fails int.TryParse, so any int of at
                        // least 1000 passes, for example 100000.
                        if (!int.TryParse(rpiStr, out var rpi) || rpi < 1000 || rpi > int.MaxValue)
                        {
                            result.Errors.Add("RPI must be in microseconds (e.g. 100000 for 100ms), between 1000 and 2147483647.");
                            result.Success = false;
                        }
                    }
                }
            }

            // Per-mapping tag validation
            foreach (var mapping in route.Mappings)
            {
                // Mappings without a tag list are skipped, so a route without tags passes this
                // whole section.
                if (mapping.Tags == null)
                {
                    continue;
                }

                foreach (var tag in mapping.Tags)
                {
                    // DATETIME is rejected outright. The join checks below still run for the same
                    // tag, so one tag can add several errors.
                    if (tag.DataType == Routes.OT.OTDataType.DATETIME)
                    {
                        result.Errors.Add($"TAG '{tag.Name}' in MAPPING '{mapping.Name}': DATETIME is not supported on ETHERNETIP.");
                        result.Success = false;
                    }

                    // The join rules apply only when EnableJoinAttribute is set. Each Specified
                    // flag is tested separately from the value, so a JoinClassId of 5 without
                    // JoinClassIdSpecified still fails.
                    if (tag.EnableJoinAttribute)
                    {
                        var tagCtx = $"TAG '{tag.Name}' in MAPPING '{mapping.Name}'";

                        // 1. class and attribute must be explicitly specified > 0
                        if (!tag.JoinClassIdSpecified || tag.JoinClassId <= 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_CLASS_ID is missing or <= 0.");
                            result.Success = false;
                        }

                        // 2. instance must be specified and >= 0
                        if (!tag.JoinInstanceIdSpecified)
                        {
                            // Unlike class and attribute, the instance ID may be 0. A missing
                            // value and a negative value get separate messages, and at most one of
                            // the two fires.
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_INSTANCE_ID is missing.");
                            result.Success = false;
                        }
                        else if (tag.JoinInstanceId < 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_INSTANCE_ID must be >= 0.");
                            result.Success = false;
                        }

                        // The attribute ID follows the class ID rule: it must be explicitly
                        // specified and greater than zero.
                        if (!tag.JoinAttributeIdSpecified || tag.JoinAttributeId <= 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_ATTRIBUTE_ID is missing or <= 0.");
                            result.Success = false;
                        }

                        // 3. join_length must be explicitly specified and > 0
                        if (!tag.JoinLengthSpecified || tag.JoinLength <= 0)
                        {
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_LENGTH must be > 0.");
                            result.Success = false;
                        }

                        // 4. if tag.Length + join_length doesn't match data type width, error out
                        var effectiveTagSize = Math.Max(tag.Length, 1);
                        // tag.Length is clamped to at least 1 before JOIN_LENGTH is added. INT32
                        // with LENGTH 2 and JOIN_LENGTH 2 gives 4 and passes; LENGTH 0 counts as
                        // 1, giving 1 + 2 = 3, which fails against 4.
                        var combinedSize = effectiveTagSize + tag.JoinLength;
                        // A width of 0 comes back for any type without a fixed width in the table,
                        // and the check below is then skipped.
                        var expectedSize = GetExpectedJoinTypeWidth(tag.DataType);
                        var isBitTag = tag.DataType == Routes.OT.OTDataType.BOOL && tag.BitAddress >= 0;

                        // This check runs even when an earlier join check failed. INT16 with
                        // LENGTH 1 and JOIN_LENGTH 0 gives both the JOIN_LENGTH error and this
                        // one, since 1 + 0 = 1 differs from 2.
                        if (expectedSize > 0 && !isBitTag && combinedSize != expectedSize)
                        {
                            // The message shows the clamped LENGTH, the JOIN_LENGTH, their sum and
                            // the required total, so the user can see which side to change.
                            result.Errors.Add($"{tagCtx}: ENABLE_JOIN_ATTRIBUTE is true and LENGTH ({effectiveTagSize}) + JOIN_LENGTH ({tag.JoinLength}) = {combinedSize}, " + $"but DATA_TYPE {tag.DataType} requires {expectedSize} bytes total. " + $"Set WITH LENGTH and WITH JOIN_LENGTH so they sum to {expectedSize}.");
                            result.Success = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the total byte width of a data type, or 0 if variable-length
        /// </summary>
        private static int GetExpectedJoinTypeWidth(Routes.OT.OTDataType dataType)
        {
            // Sixteen-bit types map to 2 bytes, 32-bit types including FLOAT, TIME and TOD map to
            // 4, and 64-bit types including DOUBLE map to 8. Every other type, such as BOOL,
            // STRING or DATETIME, maps to 0, which the join check reads as "no fixed width".
            return dataType switch
            {
                Routes.OT.OTDataType.INT16 => 2,
                Routes.OT.OTDataType.UINT16 => 2,
                Routes.OT.OTDataType.WORD => 2,
                Routes.OT.OTDataType.INT32 => 4,
                Routes.OT.OTDataType.UINT32 => 4,
                Routes.OT.OTDataType.DWORD => 4,
                Routes.OT.OTDataType.FLOAT => 4,
                Routes.OT.OTDataType.TIME => 4,
                Routes.OT.OTDataType.TOD => 4,
                Routes.OT.OTDataType.INT64 => 8,
                Routes.OT.OTDataType.UINT64 => 8,
                Routes.OT.OTDataType.LWORD => 8,
                Routes.OT.OTDataType.DOUBLE => 8,
                _ => 0
            };
        }

        /// <summary>
        /// Validates OPC UA configuration in route
        /// </summary>
        private static void ValidateOpcUaRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            // Find OPCUA_CONFIG block
            var opcuaConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                                                                 c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));
            // The block may be named OPCUA_CONFIG or OPC_UA_CONFIG; the first match in
            // route.Configs is used, and without one the method returns after a single error.
            if (opcuaConfig == null)
            {
                result.Errors.Add("Missing OPCUA_CONFIG (or OPC_UA_CONFIG) block.");
                result.Success = false;
                return;
            }

            // Validate required ENDPOINT_URL
            if (!opcuaConfig.Settings.ContainsKey("ENDPOINT_URL") || string.IsNullOrWhiteSpace(opcuaConfig.Settings["ENDPOINT_URL"]))
            {
                // ENDPOINT_URL is checked only for presence and non-whitespace content; its form
                // is not examined.
                result.Errors.Add("Missing required parameter 'ENDPOINT_URL' in OPCUA_CONFIG.");
                result.Success = false;
            }

            // Validate AUTH_MODE (0=Anonymous, 1=UserPassword, 2=Certificate)
            if (opcuaConfig.Settings.TryGetValue("AUTH_MODE", out var authModeStr))
            {
                // Only the numbers 0, 1 and 2 pass; a name such as "Anonymous" fails because it
                // does not parse as an int.
                if (!int.TryParse(authModeStr, out var authMode) || authMode < 0 || authMode > 2)
                {
                    result.Errors.Add("AUTH_MODE must be 0 (Anonymous), 1 (UserPassword), or 2 (Certificate).");
                    result.Success = false;
                }
            }

            // Validate SECURITY_POLICY (0-5)
            if (opcuaConfig.Settings.TryGetValue("SECURITY_POLICY", out var policyStr))
            {
                // SECURITY_POLICY must parse as an int within 0..5; "6" or a text name fails.
                if (!int.TryParse(policyStr, out var policy) || policy < 0 || policy > 5)
                {
                    result.Errors.Add("SECURITY_POLICY must be between 0 and 5.");
                    result.Success = false;
                }
            }

            // Validate MESSAGE_SECURITY (0=None, 1=Sign, 2=SignAndEncrypt)
            if (opcuaConfig.Settings.TryGetValue("MESSAGE_SECURITY", out var msgSecStr))
            {
                // Only the numbers 0, 1 and 2 pass, matching the three modes named in the message.
                if (!int.TryParse(msgSecStr, out var msgSec) || msgSec < 0 || msgSec > 2)
                {
                    result.Errors.Add("MESSAGE_SECURITY must be 0 (None), 1 (Sign), or 2 (SignAndEncrypt).");
                    result.Success = false;
                }
            }

            // Validate numeric fields
            if (opcuaConfig.Settings.TryGetValue("TIMEOUT", out var timeoutStr))
            {
                // TIMEOUT has a floor of 1000, so "999" fails and "1000" passes.
                if (!int.TryParse(timeoutStr, out var timeout) || timeout < 1000)
                {
                    result.Errors.Add("TIMEOUT must be at least 1000 milliseconds.");
                    result.Success = false;
                }
            }

            // CONNECTION_TIMEOUT, like READ_WRITE_TIMEOUT below, only needs to be positive, which
            // is looser than the TIMEOUT floor.
            if (opcuaConfig.Settings.TryGetValue("CONNECTION_TIMEOUT", out var connTimeoutStr))
            {
                if (!int.TryParse(connTimeoutStr, out var connTimeout) || connTimeout < 1)
                {
                    result.Errors.Add("CONNECTION_TIMEOUT must be a positive integer.");
                    result.Success = false;
                }
            }

            if (opcuaConfig.Settings.TryGetValue("READ_WRITE_TIMEOUT", out var rwTimeoutStr))
            {
                if (!int.TryParse(rwTimeoutStr, out var rwTimeout) || rwTimeout < 1)
                {
                    result.Errors.Add("READ_WRITE_TIMEOUT must be a positive integer.");
                    result.Success = false;
                }
            }

            if (opcuaConfig.Settings.TryGetValue("RETRY_ATTEMPTS", out var retryStr))
            {
                // RETRY_ATTEMPTS may be 0, while RETRY_TIME_SECONDS below must be at least 1.
                if (!int.TryParse(retryStr, out var retry) || retry < 0)
                {
                    result.Errors.Add("RETRY_ATTEMPTS must be a non-negative integer.");
                    result.Success = false;
                }
            }

            if (opcuaConfig.Settings.TryGetValue("RETRY_TIME_SECONDS", out var retryTimeStr))
            {
                if (!int.TryParse(retryTimeStr, out var retryTime) || retryTime < 1)
                {
                    result.Errors.Add("RETRY_TIME_SECONDS must be a positive integer.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Validates an OPC UA Server configuration (TYPE OPCUA_SERVER) — an embedded OPC UA server.
        /// </summary>
        private static void ValidateOpcUaServerRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            // The server block may be OPCUA_SERVER_CONFIG or OPC_UA_SERVER_CONFIG. The error text
            // points users who configured a client to the OPCUA type instead.
            var serverConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("OPC_UA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (serverConfig == null)
            {
                result.Errors.Add("Missing OPCUA_SERVER_CONFIG block. (For an OPC UA client, use TYPE OPCUA with OPCUA_CONFIG.)");
                result.Success = false;
                return;
            }

            // SERVER_PORT is optional. Its value passes through ResolveConfigValue before parsing,
            // so the resolved string is what must fall within 1..65535.
            if (serverConfig.Settings.TryGetValue("SERVER_PORT", out var portStr) &&
                (!int.TryParse(ResolveConfigValue(portStr), out var port) || port < 1 || port > 65535))
            {
                result.Errors.Add("SERVER_PORT must be between 1 and 65535.");
                result.Success = false;
            }

            // Authentication: an embedded server must have at least one way to authenticate.
            var allowAnonymous = true;
            // Anonymous access counts as allowed unless ALLOW_ANONYMOUS resolves to a parseable
            // boolean. A value such as "no" or "0" does not parse and leaves it true.
            if (serverConfig.Settings.TryGetValue("ALLOW_ANONYMOUS", out var anonStr) && bool.TryParse(ResolveConfigValue(anonStr), out var anon))
            {
                allowAnonymous = anon;
            }

            // Username/password counts as configured by the presence of a USERNAME or USER key
            // alone; neither the value nor a PASSWORD key is examined.
            var hasUserPassword = serverConfig.Settings.ContainsKey("USERNAME") || serverConfig.Settings.ContainsKey("USER");

            // Certificate authentication counts only when ALLOW_CERTIFICATE_AUTH resolves to a
            // value that parses as true.
            var allowCert = serverConfig.Settings.TryGetValue("ALLOW_CERTIFICATE_AUTH", out var certStr) && bool.TryParse(ResolveConfigValue(certStr), out var cert) && cert;
            // The error needs all three to be off. For example, ALLOW_ANONYMOUS false with no user
            // key and no certificate setting fails, and adding USERNAME alone clears it.
            if (!allowAnonymous && !hasUserPassword && !allowCert)
            {
                result.Errors.Add("Server mode with ALLOW_ANONYMOUS false requires USERNAME/PASSWORD or ALLOW_CERTIFICATE_AUTH true.");
                result.Success = false;
            }

            // Encryption: SIGN / SIGN_AND_ENCRYPT require a real security policy
            if (serverConfig.Settings.TryGetValue("MESSAGE_SECURITY", out var encStr) && int.TryParse(encStr, out var enc) && enc > 0)
            {
                // This runs when MESSAGE_SECURITY parses as an int above 0. A SECURITY_POLICY that
                // is missing, non-numeric or 0 then fails, so MESSAGE_SECURITY 2 with
                // SECURITY_POLICY 0 errors and with 3 passes.
                if (!serverConfig.Settings.TryGetValue("SECURITY_POLICY", out var polStr) || !int.TryParse(polStr, out var pol) || pol == 0)
                {
                    result.Errors.Add("MESSAGE_SECURITY 1 (Sign) or 2 (SignAndEncrypt) requires SECURITY_POLICY >= 1.");
                    result.Success = false;
                }
            }

            // USE_SECURITY false is the server's unencrypted-endpoint switch.
            var wantsUnsecuredEndpoint = serverConfig.Settings.TryGetValue("USE_SECURITY", out var useSecStr) && bool.TryParse(ResolveConfigValue(useSecStr), out var useSec) && !useSec;
            // The opt-in holds only when USE_SECURITY resolves to a parseable false; it produces a
            // warning, so the route can still succeed.
            if (wantsUnsecuredEndpoint)
            {
                result.Warnings.Add("USE_SECURITY false enables the unencrypted None/None endpoint — for testing only, not for production.");
            }

            // SECURITY_POLICY 0 ("None") is unencrypted. USE_SECURITY false is the
            // explicit opt-in for that endpoint, so a None policy must be paired with it.
            if (serverConfig.Settings.TryGetValue("SECURITY_POLICY", out var polNoneStr) && int.TryParse(ResolveConfigValue(polNoneStr), out var polNone) && polNone == 0 && !wantsUnsecuredEndpoint)
            {
                // Reached when SECURITY_POLICY resolves to 0 without the opt-in. SECURITY_POLICY 0
                // alone errors, SECURITY_POLICY 0 with USE_SECURITY false gives only the warning
                // above, and USE_SECURITY "maybe" does not count as an opt-in.
                result.Errors.Add("SECURITY_POLICY 0 (None) in server mode requires USE_SECURITY false. The server is secure"
                    + " by default — set WITH USE_SECURITY false for testing, or use a non-None SECURITY_POLICY.");
                result.Success = false;
            }

            // Per-mapping / per-event validation
            foreach (var mapping in route.Mappings)
            {
                // The server model is query-free (push model): QUERY has no meaning for a server.
                if (mapping.Settings.ContainsKey("QUERY"))
                {
                    // The presence of a QUERY key fails the mapping, whatever its value.
                    result.Errors.Add($"Mapping/event '{mapping.Name}': QUERY operations are not supported by an OPC UA server connector (client-only).");
                    result.Success = false;
                }

                if (mapping.Settings.ContainsKey("EVERY"))
                {
                    // EVERY only warns, so the route can still succeed when it is set.
                    result.Warnings.Add($"Mapping '{mapping.Name}': EVERY is ignored by an OPC UA server connector — node updates are event-driven by MQTT publishes.");
                }

                if (mapping.Tags != null)
                {
                    foreach (var tag in mapping.Tags)
                    {
                        if (!string.IsNullOrEmpty(tag.DestinationTopic))
                        {
                            // A DESTINATION_TOPIC on any tag only adds a warning.
                            result.Warnings.Add($"Tag '{tag.Name}': DESTINATION_TOPIC is unused on an OPC UA server connector — writable nodes publish back to the tag's SOURCE_TOPIC.");
                        }

                        // An array node needs a fixed length to be exposed;
                        // without one the node is dimension-unbounded.
                        if ((tag.IsArray || tag.DataType == Routes.OT.OTDataType.ARRAY) && tag.ArraySize <= 0)
                        {
                            // A tag counts as an array through either its IsArray flag or the
                            // ARRAY data type. A non-positive ArraySize gives a warning, not an
                            // error.
                            result.Warnings.Add($"Tag '{tag.Name}': ARRAY node without ARRAY_SIZE — the node is exposed with an unspecified array dimension. Set ARRAY_SIZE for a fixed-length array.");
                        }

                        if (tag.DataType == Routes.OT.OTDataType.STRUCT && string.IsNullOrWhiteSpace(tag.StructFieldDefinitions))
                        {
                            // STRUCT needs non-blank field definitions; only their presence is
                            // checked here, not the name:offset:type:size format.
                            result.Errors.Add($"Tag '{tag.Name}': STRUCT node requires STRUCT_FIELD_DEFINITIONS (name:offset:type:size, comma-separated).");
                            result.Success = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates a Modbus Server configuration (TYPE MODBUS_SERVER) — an embedded
        /// Modbus TCP/RTU server (slave/outstation) that external masters can read/write.
        /// </summary>
        internal static void ValidateModbusServerRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            // Only MODBUS_SERVER_CONFIG names the block; the error text points users who
            // configured a client to MODBUS_TCP.
            var serverConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (serverConfig == null)
            {
                result.Errors.Add("Missing MODBUS_SERVER_CONFIG block. (For a Modbus client/master, use TYPE MODBUS_TCP with MODBUS_CONFIG.)");
                result.Success = false;
                return;
            }

            // Transport: the server can bind TCP (MBAP) or RS-485 serial RTU.
            var connectionType = (GetResolvedSetting(serverConfig.Settings, "CONNECTION_TYPE", "TCP") ?? "TCP").Trim().ToUpperInvariant();

            // CONNECTION_TYPE defaults to TCP, and the null-coalescing covers a null resolved
            // value. Anything other than SERIAL, even "UDP", takes the TCP branch without an error
            // for the type itself.
            if (connectionType == "SERIAL")
            {
                // The server only requires a baud rate of at least 1, unlike the client check's
                // floor of 300.
                if (serverConfig.Settings.TryGetValue("BAUD_RATE", out var baudStr) && (!int.TryParse(ResolveConfigValue(baudStr), out var baud) || baud < 1))
                {
                    result.Errors.Add("BAUD_RATE must be a positive integer (e.g. 9600, 19200, 115200).");
                    result.Success = false;
                }

                if (serverConfig.Settings.TryGetValue("PARITY", out var parityStr))
                {
                    // A null resolved value becomes an empty string, which then fails the name
                    // check instead of throwing.
                    var parity = (ResolveConfigValue(parityStr) ?? string.Empty).ToUpperInvariant();
                    if (parity != "NONE" && parity != "ODD" && parity != "EVEN" && parity != "MARK" && parity != "SPACE")
                    {
                        result.Errors.Add("PARITY must be one of: NONE, ODD, EVEN, MARK, SPACE.");
                        result.Success = false;
                    }
                }

                if (serverConfig.Settings.TryGetValue("DATA_BITS", out var dataBitsStr))
                {
                    // DATA_BITS must resolve to exactly 7 or 8.
                    if (!int.TryParse(ResolveConfigValue(dataBitsStr), out var dataBits) || (dataBits != 7 && dataBits != 8))
                    {
                        result.Errors.Add("DATA_BITS must be 7 or 8.");
                        result.Success = false;
                    }
                }

                if (serverConfig.Settings.TryGetValue("STOP_BITS", out var stopBitsStr))
                {
                    // STOP_BITS are words, not numbers, so "1" or "2" fail while "onepointfive"
                    // passes after upper-casing.
                    var stopBits = (ResolveConfigValue(stopBitsStr) ?? string.Empty).ToUpperInvariant();
                    if (stopBits != "ONE" && stopBits != "TWO" && stopBits != "ONEPOINTFIVE")
                    {
                        result.Errors.Add("STOP_BITS must be one of: ONE, TWO, ONEPOINTFIVE.");
                        result.Success = false;
                    }
                }
            }
            else
            {
                // TCP (built-in MBAP wire)
                if (serverConfig.Settings.TryGetValue("PORT", out var portStr) && (!int.TryParse(ResolveConfigValue(portStr), out var port) || port < 1 || port > 65535))
                {
                    // PORT is optional in the TCP branch and, when given, must resolve to an int
                    // in 1..65535.
                    result.Errors.Add("PORT must be between 1 and 65535.");
                    result.Success = false;
                }

                // MAX_CONNECTIONS has only a lower bound of 1.
                if (serverConfig.Settings.TryGetValue("MAX_CONNECTIONS", out var maxConnStr) && (!int.TryParse(ResolveConfigValue(maxConnStr), out var maxConn) || maxConn < 1))
                {
                    result.Errors.Add("MAX_CONNECTIONS must be a positive integer.");
                    result.Success = false;
                }
            }

            // UNIT_ID is canonical; SLAVE_ID kept as a compatibility alias.
            var unitIdRaw = serverConfig.Settings.TryGetValue("UNIT_ID", out var unitIdStrV) ? unitIdStrV
                : serverConfig.Settings.TryGetValue("SLAVE_ID", out var slaveIdStrV) ? slaveIdStrV : null;
            // UNIT_ID wins when both keys exist; SLAVE_ID is consulted only if UNIT_ID is absent.
            // The message names UNIT_ID either way, and the range 1..247 rejects 0 even over TCP.
            if (unitIdRaw != null)
            {
                if (!int.TryParse(ResolveConfigValue(unitIdRaw), out var unitId) || unitId < 1 || unitId > 247)
                {
                    result.Errors.Add("UNIT_ID must be between 1 and 247.");
                    result.Success = false;
                }
            }

            // Set inside the tag loop and tested after all mappings, so the route fails unless
            // some mapping contributes at least one tag.
            var hasAnyTag = false;
            foreach (var mapping in route.Mappings)
            {
                // Push model: QUERY has no meaning for a server.
                if (mapping.Settings.ContainsKey("QUERY"))
                {
                    // The presence of a QUERY key fails the mapping, whatever its value.
                    result.Errors.Add($"Mapping/event '{mapping.Name}': QUERY operations are not supported by a Modbus server connector (client-only).");
                    result.Success = false;
                }

                // A wildcard MQTT source cannot drive a deterministic register mapping.
                var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                // A '+' or '#' anywhere in the resolved topic, for example "plant/+/temp", only
                // warns and leaves the route valid.
                if (sourceTopic.Contains('+') || sourceTopic.Contains('#'))
                {
                    result.Warnings.Add($"Mapping '{mapping.Name}': wildcard SOURCE_TOPIC is ignored by a Modbus server connector — addresses are declared explicitly per TAG.");
                }

                if (mapping.Tags == null)
                {
                    // A mapping without tags has already had its QUERY and topic checks; only the
                    // per-tag checks are skipped.
                    continue;
                }

                foreach (var tag in mapping.Tags)
                {
                    hasAnyTag = true;

                    // Address — required for placement.
                    if (string.IsNullOrWhiteSpace(tag.Address) || !int.TryParse(tag.Address, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var addrVal) || addrVal < 0)
                    {
                        // ADDRESS must parse as a plain non-negative integer under invariant
                        // culture, so "40001" passes while "-1" or text with letters fails. A
                        // failure here skips the PDU offset check below.
                        result.Errors.Add($"Tag '{tag.Name}': ADDRESS is required and must be a non-negative integer (plain numeric or Modicon notation) for a Modbus server connector.");
                        result.Success = false;
                    }
                    else
                    {
                        // The setting must read "true" or "false" (in any letter case). Any other
                        // value adds an error to the result and is treated as false.
                        if (!bool.TryParse(GetResolvedSetting(serverConfig.Settings, "ONE_BASED_ADDRESSES", "false") ?? "false", out var oneBased))
                        {
                            // The setting is read inside the tag loop, so an invalid value repeats
                            // this error for each tag whose address parsed.
                            result.Errors.Add("ONE_BASED_ADDRESSES must be true or false.");
                            result.Success = false;
                        }
                        // The address is converted with the parsed one-based flag, and any result
                        // above 65535 is rejected.
                        var pdu = Routes.OT.ModbusAdapter.ToPduAddress(tag.Address, oneBased);
                        if (pdu > 65535)
                        {
                            result.Errors.Add($"Tag '{tag.Name}': ADDRESS '{tag.Address}' resolves to an invalid Modbus PDU offset.");
                            result.Success = false;
                        }
                    }

                    // Register/coil kind
                    var kind = (tag.AddressType ?? string.Empty).Trim().ToUpperInvariant();
                    // The kind is trimmed and upper-cased, so " coil " passes, while a null or
                    // empty ADDRESS_TYPE fails.
                    if (kind != "HOLDING_REGISTER" && kind != "INPUT_REGISTER" && kind != "COIL" && kind != "DISCRETE_INPUT")
                    {
                        result.Errors.Add($"Tag '{tag.Name}': ADDRESS_TYPE must be HOLDING_REGISTER, INPUT_REGISTER, COIL, or DISCRETE_INPUT.");
                        result.Success = false;
                    }

                    // A master can only write holding registers (FC06/FC16) and coils (FC05).
                    // Input registers and discrete inputs are read-only by the Modbus spec —
                    // WRITABLE has no effect on them, so flag that as a likely misconfiguration.
                    if (tag.Writable)
                    {
                        if (kind == "INPUT_REGISTER" || kind == "DISCRETE_INPUT")
                        {
                            // This is only a warning, so the tag is still accepted and stays fed
                            // from SOURCE_TOPIC.
                            result.Warnings.Add($"Tag '{tag.Name}': WRITABLE true has no effect on {kind} (read-only by the Modbus spec; masters cannot write it). It is fed from SOURCE_TOPIC only.");
                        }
                    }

                    // DESTINATION_TOPIC is only meaningful when the tag is WRITABLE
                    // and on a master-writable table.
                    if (!string.IsNullOrEmpty(tag.DestinationTopic))
                    {
                        if (!tag.Writable || kind == "INPUT_REGISTER" || kind == "DISCRETE_INPUT")
                        {
                            // The warning fires when the tag is not writable or its kind is
                            // read-only. For example, a HOLDING_REGISTER with WRITABLE false and a
                            // DESTINATION_TOPIC warns.
                            result.Warnings.Add($"Tag '{tag.Name}': DESTINATION_TOPIC is only used when a master can write the tag (WRITABLE true on HOLDING_REGISTER/COIL).");
                        }
                    }

                    // A STRING tag larger than 246 bytes (123 registers) exceeds the
                    // Modbus write limit (0x7B registers in one FC16 PDU).
                    if (tag.DataType == Routes.OT.OTDataType.STRING && tag.Length > 1)
                    {
                        // Bytes are packed two per register, rounding up. LENGTH 246 gives 247 / 2
                        // = 123 registers and passes, LENGTH 247 gives 124 and fails, and a LENGTH
                        // of 0 or 1 skips the check.
                        var strRegs = (tag.Length + 1) / 2;
                        if (strRegs > 0x7B)
                        {
                            result.Errors.Add(
                                $"Tag '{tag.Name}': LENGTH {tag.Length} bytes = {strRegs} registers exceeds the " +
                                "123-register Modbus write limit (FC16). Reduce LENGTH to <= 246 bytes (STRING_SIZE is also accepted).");
                            result.Success = false;
                        }
                    }
                }
            }

            if (!hasAnyTag)
            {
                // This fires when route.Mappings is empty or every mapping has a null or empty tag
                // list.
                result.Errors.Add("A Modbus server connector needs at least one MAPPING with one TAG (each exposed register/coil is declared per TAG).");
                result.Success = false;
            }
        }
    }
}
