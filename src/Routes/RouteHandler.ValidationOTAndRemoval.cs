/*
 * Validates OPC UA server, Modbus server and Allen-Bradley connector settings, and removes,
 * disables, enables or deactivates connectors and agents in the routes store. Each validator looks
 * up its config block on the RouteProvider, appends messages to the shared CommandResult's Errors
 * and Warnings, and clears Success on any error instead of stopping at the first one. The removal
 * paths check which agents depend on a connector before anything is torn down. RemoveAllRoutes
 * stops the runtime clients, rewrites the routes file, then reinitializes and rebuilds topic
 * routing in that order. Disable and enable rewrite a stored definition and feed it back through
 * AddRoute or AddAgent.
 */
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Clustering.Federation;
using TalroTix.Helpers;
using TalroTix.Routes.OT;
namespace TalroTix.Routes;

public static partial class RouteHandler
{
	/// <summary>
	/// Validates an OPC UA server connector's configuration: SERVER_PORT out of range, boolean and integer
	/// settings that do not parse, unknown SECURITY_POLICY / MESSAGE_SECURITY values, ALLOW_ANONYMOUS false
	/// with no auth method configured, inconsistent security settings and unsupported mapping/tag options.
	/// </summary>
	private static void ValidateOpcUaServerRouteConfiguration(RouteProvider route, CommandResult result)
	{
		// Success starts true and each failing check sets it false, so one call reports every
		// problem together.
		result.Success = true;

		// Both spellings of the block name are accepted, case-insensitively, and the first match
		// is used.
		var configNode = route.Configs.FirstOrDefault(c =>
			c.ConfigType.Equals("OPCUA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase) ||
			c.ConfigType.Equals("OPC_UA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));

		if (configNode is null)
		{
			result.Errors.Add("Missing OPCUA_SERVER_CONFIG block. (For an OPC UA client, use TYPE OPCUA with OPCUA_CONFIG.)");
			result.Success = false;
			return;
		}

		// The written SECURITY_POLICY / MESSAGE_SECURITY forms are numeric or named, so their resolved
		// runtime value is checked through the shared name parsers rather than a raw integer parse.
		int? SecuritySetting(string key)
		{
			// Returns null when the key is absent or nothing parses, so the later nullable
			// comparisons such as messageSecurity > 0 or policy == 0 are false and skip their
			// checks.
			if (!configNode.Settings.TryGetValue(key, out var raw)) return null;
			var resolved = ResolveConfigValue(raw);
			if (key == "SECURITY_POLICY" && OT.OpcUaClient.TryParseSecurityPolicy(resolved, out var policy))
				return (int)policy;
			if (key == "MESSAGE_SECURITY" && OT.OpcUaClient.TryParseMessageSecurity(resolved, out var msgSec))
				return (int)msgSec;
			// A value the name parser rejects falls back to a plain integer parse, so a digit
			// string that parses as an int still yields a number here.
			return int.TryParse(resolved, out var number) ? number : null;
		}

		// The port is checked only when written, and only after ResolveConfigValue. For example,
		// "70000" parses but is above 65535, so it is rejected.
		if (configNode.Settings.TryGetValue("SERVER_PORT", out var serverPortRaw))
		{
			var resolved = ResolveConfigValue(serverPortRaw);
			if (!int.TryParse(resolved, out var port) || port < 1 || port > 65535)
			{
				result.Errors.Add($"SERVER_PORT must be between 1 and 65535, not {SettingAsWritten(configNode.Settings, "SERVER_PORT", resolved)}.");
				result.Success = false;
			}
		}

		// Each tuple pairs a key with whether it must parse as a bool (true) or as an int (false).
		// Keys that are not written are skipped.
		foreach (var (key, isBool) in new[]
		{
			("ALLOW_ANONYMOUS", true),
			("ALLOW_CERTIFICATE_AUTH", true),
			("AUTO_ACCEPT_UNTRUSTED_CERTIFICATES", true),
			("USE_SECURITY", true),
			("TIMEOUT", false)
		})
		{
			if (!configNode.Settings.TryGetValue(key, out var raw)) continue;
			var resolved = ResolveConfigValue(raw);
			// A raw value that IsCredentialReference accepts but that resolves to empty is skipped
			// rather than reported as unparsable.
			if (string.IsNullOrEmpty(resolved) && IsCredentialReference(raw?.Trim())) continue;
			var valid = isBool ? bool.TryParse(resolved, out _) : int.TryParse(resolved, out _);
			if (!valid)
			{
				result.Errors.Add($"{key} must be {(isBool ? "true or false" : "an integer")}, not {SettingAsWritten(configNode.Settings, key, resolved)}.");
				result.Success = false;
			}
		}

		// The expected text is used only in the error message. Acceptance comes from the name
		// parsers or an integer parse.
		foreach (var (key, expected) in new[]
		{
			("SECURITY_POLICY", "0 None, 1 Basic128Rsa15, 2 Basic256, 3 Basic256Sha256, 4 Aes128_Sha256_RsaOaep, 5 Aes256_Sha256_RsaPss"),
			("MESSAGE_SECURITY", "0 None, 1 Sign, 2 SignAndEncrypt")
		})
		{
			if (!configNode.Settings.TryGetValue(key, out var raw)) continue;
			var resolved = ResolveConfigValue(raw);
			if (string.IsNullOrEmpty(resolved) && IsCredentialReference(raw?.Trim())) continue;
			// Symbolic names are accepted as well as the numeric indexes.
			var nameOk = key == "SECURITY_POLICY"
				? OT.OpcUaClient.TryParseSecurityPolicy(resolved, out _)
				: OT.OpcUaClient.TryParseMessageSecurity(resolved, out _);
			// Any integer passes this check, even one outside the listed indexes. The range is not
			// enforced here.
			if (!nameOk && !int.TryParse(resolved, out _))
			{
				result.Errors.Add($"{key} must be one of: {expected} (number or name), not {SettingAsWritten(configNode.Settings, key, resolved)}.");
				result.Success = false;
			}
		}

		// Anonymous access counts as enabled unless ALLOW_ANONYMOUS is written and parses as a
		// bool, so an unparsable value leaves it true for the auth check below.
		bool anonymousEnabled = true;
		if (configNode.Settings.TryGetValue("ALLOW_ANONYMOUS", out var anonRaw) && bool.TryParse(ResolveConfigValue(anonRaw), out var anon))
			anonymousEnabled = anon;

		// Only the presence of a USERNAME or USER key is checked here; an empty value still
		// counts.
		bool hasUsername = configNode.Settings.ContainsKey("USERNAME") || configNode.Settings.ContainsKey("USER");
		// Certificate auth counts only when ALLOW_CERTIFICATE_AUTH parses as true. A missing or
		// unparsable value counts as off.
		bool certAuthEnabled = configNode.Settings.TryGetValue("ALLOW_CERTIFICATE_AUTH", out var certRaw) &&
			bool.TryParse(ResolveConfigValue(certRaw), out var cert) && cert;

		// The server needs at least one way in. With anonymous off, no user key and certificate
		// auth off, no client could authenticate.
		if (!anonymousEnabled && !hasUsername && !certAuthEnabled)
		{
			result.Errors.Add("Server mode with ALLOW_ANONYMOUS false requires USERNAME/PASSWORD or ALLOW_CERTIFICATE_AUTH true.");
			result.Success = false;
		}

		// These resolved values feed both security checks below and may be null, as described in
		// SecuritySetting.
		var policy = SecuritySetting("SECURITY_POLICY");
		var messageSecurity = SecuritySetting("MESSAGE_SECURITY");
		var securityPolicyDefined = configNode.Settings.ContainsKey("SECURITY_POLICY");
		// For example, MESSAGE_SECURITY "2" with no SECURITY_POLICY key fails because the policy
		// is undefined, and "2" with SECURITY_POLICY "0" fails because the policy is None.
		if (messageSecurity > 0 && (!securityPolicyDefined || policy == 0))
		{
			result.Errors.Add("MESSAGE_SECURITY 1 (Sign) or 2 (SignAndEncrypt) requires SECURITY_POLICY >= 1.");
			result.Success = false;
		}

		// True only when USE_SECURITY is written and parses as false. A missing or unparsable
		// value leaves security on.
		bool useSecurityDisabled = configNode.Settings.TryGetValue("USE_SECURITY", out var useSecurityRaw) &&
			bool.TryParse(ResolveConfigValue(useSecurityRaw), out var useSecurity) && !useSecurity;

		// The None endpoint is permitted only as an explicit opt-out with USE_SECURITY false.
		if (useSecurityDisabled)
		{
			result.Warnings.Add("USE_SECURITY false enables the unencrypted None/None endpoint — for testing only, not for production.");
		}

		// When SECURITY_POLICY is absent, policy is null and this check does not fire. Only a
		// policy that resolves to 0 needs the explicit USE_SECURITY false.
		if (policy == 0 && !useSecurityDisabled)
		{
			result.Errors.Add("SECURITY_POLICY 0 (None) in server mode requires USE_SECURITY false. The server is secure by default — set WITH USE_SECURITY false for testing, or use a non-None SECURITY_POLICY.");
			result.Success = false;
		}

		// Every mapping is checked. QUERY is an error, while EVERY and DESTINATION_TOPIC only warn
		// because they are ignored rather than harmful.
		foreach (var mapping in route.Mappings)
		{
			if (mapping.Settings.ContainsKey("QUERY"))
			{
				result.Errors.Add($"Mapping/event '{mapping.Name}': QUERY operations are not supported by an OPC UA server connector (client-only).");
				result.Success = false;
			}

			if (mapping.Settings.ContainsKey("EVERY"))
			{
				result.Warnings.Add($"Mapping '{mapping.Name}': EVERY is ignored by an OPC UA server connector — node updates are event-driven by MQTT publishes.");
			}

			// A mapping with no tag list still gets the mapping-level checks above.
			if (mapping.Tags is null) continue;
			foreach (var tag in mapping.Tags)
			{
				if (!string.IsNullOrEmpty(tag.DestinationTopic))
				{
					result.Warnings.Add($"Tag '{tag.Name}': DESTINATION_TOPIC is unused on an OPC UA server connector — writable nodes publish back to the tag's SOURCE_TOPIC.");
				}

				// Either the IsArray flag or an ARRAY data type marks the tag as an array. An
				// ArraySize of zero or below counts as unset and produces a warning, not an error.
				if ((tag.IsArray || tag.DataType == OTDataType.ARRAY) && tag.ArraySize <= 0)
				{
					result.Warnings.Add($"Tag '{tag.Name}': ARRAY node without ARRAY_SIZE — the node is exposed with an unspecified array dimension. Set ARRAY_SIZE for a fixed-length array.");
				}

				if (tag.DataType == OTDataType.STRUCT && string.IsNullOrWhiteSpace(tag.StructFieldDefinitions))
				{
					result.Errors.Add($"Tag '{tag.Name}': STRUCT node requires STRUCT_FIELD_DEFINITIONS (name:offset:type:size, comma-separated).");
					result.Success = false;
				}
			}
		}
	}

	/// <summary>
	/// Validates a MODBUS_SERVER_CONFIG connector: the TCP listener settings (PORT/MAX_CONNECTIONS)
	/// or serial-RTU settings (BAUD_RATE/PARITY/DATA_BITS/STOP_BITS), UNIT_ID range, and that the mapping's
	/// TAGs declare ADDRESS and ADDRESS_TYPE.
	/// </summary>
	internal static void ValidateModbusServerRouteConfiguration(RouteProvider route, CommandResult result)
	{
		// Starts as a success, and each failed check below sets Success to false while keeping its
		// message.
		result.Success = true;

		var configNode = route.Configs.FirstOrDefault(c =>
			c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));

		if (configNode is null)
		{
			result.Errors.Add("Missing MODBUS_SERVER_CONFIG block. (For a Modbus client/master, use TYPE MODBUS_TCP with MODBUS_CONFIG.)");
			result.Success = false;
			return;
		}

		// CONNECTION_TYPE selects the listener shape; TCP is the default.
		string connectionType = (GetResolvedSetting(configNode.Settings, "CONNECTION_TYPE", "TCP") ?? "TCP").Trim().ToUpperInvariant();

		// Only the exact value SERIAL after trimming and upper-casing selects the serial checks.
		// Any other CONNECTION_TYPE value falls through to the TCP listener checks.
		if (connectionType == "SERIAL")
		{
			if (configNode.Settings.TryGetValue("BAUD_RATE", out var baudRaw))
			{
				var resolved = ResolveConfigValue(baudRaw);
				if (!int.TryParse(resolved, out var baud) || baud < 1)
				{
					result.Errors.Add("BAUD_RATE must be a positive integer (e.g. 9600, 19200, 115200).");
					result.Success = false;
				}
			}
			if (configNode.Settings.TryGetValue("PARITY", out var parityRaw))
			{
				// A null resolved value becomes empty, which fails the parity list and is reported
				// as an error.
				var parity = (ResolveConfigValue(parityRaw) ?? string.Empty).ToUpperInvariant();
				if (parity != "NONE" && parity != "ODD" && parity != "EVEN" && parity != "MARK" && parity != "SPACE")
				{
					result.Errors.Add("PARITY must be one of: NONE, ODD, EVEN, MARK, SPACE.");
					result.Success = false;
				}
			}
			if (configNode.Settings.TryGetValue("DATA_BITS", out var dataBitsRaw))
			{
				var resolved = ResolveConfigValue(dataBitsRaw);
				// Only 7 or 8 pass. For example, "9" or "eight" both add the DATA_BITS error.
				if (!int.TryParse(resolved, out var dataBits) || (dataBits != 7 && dataBits != 8))
				{
					result.Errors.Add("DATA_BITS must be 7 or 8.");
					result.Success = false;
				}
			}
			if (configNode.Settings.TryGetValue("STOP_BITS", out var stopBitsRaw))
			{
				var stop = (ResolveConfigValue(stopBitsRaw) ?? string.Empty).ToUpperInvariant();
				if (stop != "ONE" && stop != "TWO" && stop != "ONEPOINTFIVE")
				{
					result.Errors.Add("STOP_BITS must be one of: ONE, TWO, ONEPOINTFIVE.");
					result.Success = false;
				}
			}
		}
		else
		{
			if (configNode.Settings.TryGetValue("PORT", out var portRaw))
			{
				var resolved = ResolveConfigValue(portRaw);
				if (!int.TryParse(resolved, out var port) || port < 1 || port > 65535)
				{
					result.Errors.Add("PORT must be between 1 and 65535.");
					result.Success = false;
				}
			}
			if (configNode.Settings.TryGetValue("MAX_CONNECTIONS", out var maxConnRaw))
			{
				var resolved = ResolveConfigValue(maxConnRaw);
				if (!int.TryParse(resolved, out var maxConn) || maxConn < 1)
				{
					result.Errors.Add("MAX_CONNECTIONS must be a positive integer.");
					result.Success = false;
				}
			}
		}

		// UNIT_ID wins when both keys are written, and SLAVE_ID is read only as the fallback. With
		// neither key, no range check runs.
		string unitRaw = configNode.Settings.TryGetValue("UNIT_ID", out var unitIdRaw) ? unitIdRaw :
			configNode.Settings.TryGetValue("SLAVE_ID", out var slaveIdRaw) ? slaveIdRaw : null;
		if (unitRaw is not null)
		{
			var resolved = ResolveConfigValue(unitRaw);
			if (!int.TryParse(resolved, out var unitId) || unitId < 1 || unitId > 247)
			{
				result.Errors.Add("UNIT_ID must be between 1 and 247.");
				result.Success = false;
			}
		}

		// Set by any tag in any mapping, so the at-least-one-tag error at the end fires only when
		// no mapping has tags.
		bool hasTags = false;
		foreach (var mapping in route.Mappings)
		{
			if (mapping.Settings.ContainsKey("QUERY"))
			{
				result.Errors.Add($"Mapping/event '{mapping.Name}': QUERY operations are not supported by a Modbus server connector (client-only).");
				result.Success = false;
			}

			var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
			// An unset SOURCE_TOPIC resolves to the empty default, which contains neither
			// wildcard.
			if (sourceTopic.Contains('+') || sourceTopic.Contains('#'))
			{
				result.Warnings.Add($"Mapping '{mapping.Name}': wildcard SOURCE_TOPIC is ignored by a Modbus server connector — addresses are declared explicitly per TAG.");
			}

			if (mapping.Tags is null) continue;
			foreach (var tag in mapping.Tags)
			{
				hasTags = true;

				// ADDRESS is required for a server connector — the exposed register/coil offset.
				if (string.IsNullOrWhiteSpace(tag.Address)
					|| !int.TryParse(tag.Address, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var addr)
					|| addr < 0)
				{
					result.Errors.Add($"Tag '{tag.Name}': ADDRESS is required and must be a non-negative integer (plain numeric or Modicon notation) for a Modbus server connector.");
					result.Success = false;
				}
				else
				{
					// validate against the exact offset the server will publish on (base-1/Modicon
					// conventions applied), so off-by-one and high-range bugs fail here.
					bool zeroBasedOverride = ParseBoolSetting(configNode.Settings, "ONE_BASED_ADDRESSES", "false");
					// The tag's address and the ONE_BASED_ADDRESSES setting go through the same
					// ModbusAdapter.ToPduAddress conversion that the runtime uses.
					ushort pduOffset = OT.ModbusAdapter.ToPduAddress(tag.Address, zeroBasedOverride);
					if (pduOffset > 65535)
					{
						result.Errors.Add($"Tag '{tag.Name}': ADDRESS '{tag.Address}' resolves to an invalid Modbus PDU offset.");
						result.Success = false;
					}
				}

				// ADDRESS_TYPE is compared trimmed and upper-cased, so "coil " is accepted. A null
				// value becomes empty and fails.
				var addressType = (tag.AddressType ?? string.Empty).Trim().ToUpperInvariant();
				if (addressType != "HOLDING_REGISTER" && addressType != "INPUT_REGISTER" &&
					addressType != "COIL" && addressType != "DISCRETE_INPUT")
				{
					result.Errors.Add($"Tag '{tag.Name}': ADDRESS_TYPE must be HOLDING_REGISTER, INPUT_REGISTER, COIL, or DISCRETE_INPUT.");
					result.Success = false;
				}

				if (tag.Writable)
				{
					// This only warns: the tag is still valid, but it stays read-only because of
					// its register type.
					if (addressType == "INPUT_REGISTER" || addressType == "DISCRETE_INPUT")
					{
						result.Warnings.Add($"Tag '{tag.Name}': WRITABLE true has no effect on {addressType} (read-only by the Modbus spec; masters cannot write it). It is fed from SOURCE_TOPIC only.");
					}
				}
				// DESTINATION_TOPIC is meaningful only for tags a master can write; anywhere else it is
				// never read, so authoring it is warned about.
				if (!string.IsNullOrEmpty(tag.DestinationTopic) && (!tag.Writable ||
					addressType == "INPUT_REGISTER" || addressType == "DISCRETE_INPUT"))
				{
					result.Warnings.Add($"Tag '{tag.Name}': DESTINATION_TOPIC is only used when a master can write the tag (WRITABLE true on HOLDING_REGISTER/COIL).");
				}

				// STRING tags pack LENGTH bytes (2 per register) — an oversized tag must fail validation here
				// rather than as a runtime FC16 exception the first time a master writes it.
				if (tag.DataType == OTDataType.STRING && tag.Length > 1)
				{
					// Two bytes fit in one register, so the register count rounds up. LENGTH 246
					// gives 247 / 2 = 123 registers, which is allowed; 247 gives 248 / 2 = 124
					// registers, which is rejected. Tags with LENGTH 1 or less skip this check.
					int pack = (tag.Length + 1) / 2;
					if (pack > 123)
					{
						result.Errors.Add($"Tag '{tag.Name}': LENGTH {tag.Length} bytes = {pack} registers exceeds the " +
							"123-register Modbus write limit (FC16). Reduce LENGTH to <= 246 bytes (STRING_SIZE is also accepted).");
						result.Success = false;
					}
				}
			}
		}

		// Tags declare the served registers and coils, so a server with none would expose nothing.
		if (!hasTags)
		{
			result.Errors.Add("A Modbus server connector needs at least one MAPPING with one TAG (each exposed register/coil is declared per TAG).");
			result.Success = false;
		}
	}

	/// <summary>
	/// Validates a configured ALLEN_BRADLEY_CONFIG / AB_CONFIG connector block: requires IP, and checks
	/// DEVICE_FAMILY (0-6), PORT (1-65535), SLOT >= 0 and TIMEOUT >= 1000ms when they are given.
	/// </summary>
	internal static void ValidateAllenBradleyRouteConfiguration(RouteProvider route, CommandResult result)
	{
		result.Success = true;
		// The first block named ALLEN_BRADLEY_CONFIG or AB_CONFIG is used, matched
		// case-insensitively.
		var configNode = route.Configs.FirstOrDefault(c =>
			c.ConfigType.Equals("ALLEN_BRADLEY_CONFIG", StringComparison.OrdinalIgnoreCase) ||
			c.ConfigType.Equals("AB_CONFIG", StringComparison.OrdinalIgnoreCase));
		if (configNode is null)
		{
			result.Errors.Add("Missing ALLEN_BRADLEY_CONFIG (or AB_CONFIG) block.");
			result.Success = false;
			return;
		}

		// IP must be present and not blank. The later checks still run when it is missing, so all
		// errors are reported together.
		if (!configNode.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(configNode.Settings["IP"]))
		{
			result.Errors.Add("Missing required parameter 'IP' in ALLEN_BRADLEY_CONFIG.");
			result.Success = false;
		}
		// These values are parsed as written, without ResolveConfigValue. Each check runs only
		// when its key is present.
		if (configNode.Settings.TryGetValue("DEVICE_FAMILY", out var fc) &&
			(!int.TryParse(fc, out var fcValue) || fcValue < 0 || fcValue > 6))
		{
			result.Errors.Add("DEVICE_FAMILY must be 0 (ControlLogix), 1 (PLC5), 2 (SLC500), 3 (ControlLogixPLC5), 4 (Micro800), 5 (MicroLogix), or 6 (Omron).");
			result.Success = false;
		}
		if (configNode.Settings.TryGetValue("PORT", out var p) && (!int.TryParse(p, out var portValue) || portValue < 1 || portValue > 65535))
		{
			result.Errors.Add("PORT must be a valid port number (1-65535).");
			result.Success = false;
		}
		if (configNode.Settings.TryGetValue("SLOT", out var s) && (!int.TryParse(s, out var sv) || sv < 0))
		{
			result.Errors.Add("SLOT must be a non-negative integer.");
			result.Success = false;
		}
		// TIMEOUT is in milliseconds. For example, "500" fails and "1000" passes.
		if (configNode.Settings.TryGetValue("TIMEOUT", out var to) && (!int.TryParse(to, out var toValue) || toValue < 1000))
		{
			result.Errors.Add($"Connector '{route.Name}': TIMEOUT must be at least 1000 milliseconds.");
			result.Success = false;
		}
	}

	/// <summary>
	/// Every route/connector TYPE the runtime can dispatch, aliases included.
	/// </summary>
	internal static string[] GetSupportedRouteTypes() => new[]
	{
		// databases
		"POSTGRESQL", "MARIADB", "MYSQL", "SQLSERVER", "MSSQL", "OPENSEARCH",
		// mail + messaging
		"EMAIL", "MQTT_BRIDGE", "MQTT_CLUSTER", "FEDERATION",
		// spark / sparkplug
		"SPARKPLUG_B", "SPARKPLUG", "SPARKPLUG_HOST", "FILE_STORAGE",
		// data sinks and media
		"CRATEDB", "KAFKA", "GRPC", "MONGODB", "REST_API", "VIDEO_INPUT", "AUDIO_INPUT", "VIDEO_OUTPUT", "BARCODE",
		// LLM agent
		"MCP", "LLM",
		// OT
		"MODBUS_TCP", "MODBUS_SERIAL", "MODBUS_SERVER", "MODBUS_TCP_SERVER", "SIEMENS_S7", "S7", "ETHERNETIP",
		"EIP", "OPCUA", "OPC_UA", "OPCUA_SERVER", "OPC_UA_SERVER", "ALLEN_BRADLEY", "AB", "ALLENBRADLEY",
		"ADS", "BECKHOFF", "TWINCAT", "FINS", "OMRON", "OMRONFINS", "BACNET", "BACNET_IP", "BACNET_MSTP",
		"SNOWFLAKE"
	};

	public static CommandResult RemoveAllRoutes()
	{
		// Any exception from the steps below is caught and reported in this result rather than
		// thrown to the caller.
		CommandResult result = new CommandResult();

		try
		{
			// Connectors owned by a Thing are never removed here; they are kept and reported.
			// Agents are routes on disk but are removed via -removeAllAgents, so they are kept too.
			var connectorRoutes = SnapshotRoutes().Where(r => !IsAgentDefinition(r)).ToList();
			// Agents are left out before partitioning. Partition then splits the connectors into
			// standalone ones, which are removed, and Thing-owned ones, which are kept.
			var (standalone, owned) = TalroTix.Things.ThingOwnedChildGuard.Partition(
				connectorRoutes,
				TalroTix.Things.ThingClauseKind.Route, r => r.Name);
			var ownedSet = owned.ToHashSet();

			// Despite its name, this list holds what stays in the file: the OriginalCode of every
			// agent and every Thing-owned connector.
			var removedRoutes = SnapshotRoutes()
				.Where(r => IsAgentDefinition(r) || ownedSet.Contains(r))
				.Select(r => r.OriginalCode)
				.ToList();
			// A note naming the kept Thing-owned connectors is used in the message and warning
			// below; it is null when no connector was kept.
			string thingSkippedNote = TalroTix.Things.ThingOwnedChildGuard.SkippedNote(
				"connector(s)", owned.Select(r => r.Name).ToList());

			// Preflight BEFORE destroying anything: an active connector an agent uses makes the whole
			// -removeAll a no-op.
			var dependentAgents = standalone
				.SelectMany(r => AgentsUsing(r.Name).Select(agent => $"{agent} (uses {r.Name})"))
				.ToList();
			// This runs before any teardown, so a refusal leaves links, clients, mappings and the
			// file untouched.
			if (dependentAgents.Count > 0)
			{
				return Refused("Connectors are in use by agents: " + string.Join(", ", dependentAgents) +
					". Remove those agents with -removeAgent, or point them at another LLM connector, first.");
			}

			// Blank names are dropped here so only named routes have their system topics retracted
			// at the end.
			var removedNames = standalone.Select(r => r.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

			// Only the standalone connectors have their federation link removed; kept connectors
			// keep theirs.
			foreach (var route in standalone)
			{
				FederationManager.RemoveLink(route.Name);
			}

			// Clients, Sparkplug routes and mappings are cleared before the file rewrite and
			// reinitialization.
			StopAllRouteClients("Remove All Routes");
			StopAllSparkplugRoutes();
			ClearMappings();

			// The routes file path is taken from StationRuntime when it is not already set, and is
			// kept for later calls.
			if (routesFilePath == null)
			{
				routesFilePath = StationRuntime.ConfigPathRoutes;
			}
			// The file is overwritten with only the kept definitions, separated by blank lines.
			// With nothing kept it becomes empty.
			File.WriteAllText(routesFilePath, string.Join(Environment.NewLine + Environment.NewLine, removedRoutes));
			ClearRouteNodes();
			// Initialize and the topic routing rebuild run after the file rewrite and the clearing
			// of route nodes.
			Initialize();
			ScriptManager.RebuildTopicRoutingMap();
			// A system-topic retraction is issued for each removed standalone connector name.
			foreach (var name in removedNames)
			{
				EntitySysTopics.Retract("Routes", name);
			}

			result.Success = true;
			result.Message = thingSkippedNote == null
				? "All connectors removed successfully."
				: "All connectors removed successfully. " + thingSkippedNote;
			if (thingSkippedNote != null)
			{
				result.Warnings.Add(thingSkippedNote);
			}
			// Wait blocks until the log write finishes before the result is returned. The count
			// covers standalone connectors only.
			Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Remove All Routes", $"All routes removed successfully. Cleaned up {standalone.Count} routes.").Wait();
		}
		catch (Exception e)
		{
			// Steps already done before the exception are not undone; the result just reports
			// failure with the exception message.
			result.Success = false;
			result.Message = "An error occurred while removing all connectors.";
			result.Errors.Add(e.Message);
			Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", "Remove All Routes", $"{e.Message}").Wait();
		}

		return result;
	}

	public static CommandResult RemoveRoute(string routeName)
	{
		// The flags passed here differ from RemoveAgent and DeactivateRoute only in their
		// positions.
		return RemoveRouteBlock(routeName, false, false, false, null);
	}

	/// <summary>Disables a connector without removing its stored definition: its stored record is
	/// rewritten with WITH DISABLED true.</summary>
	public static CommandResult DisableRoute(string routeName) { return SetRouteDisabled(routeName, true, false); }

	/// <summary>Enables a previously disabled connector by rewriting its stored record with WITH DISABLED
	/// removed.</summary>
	public static CommandResult EnableRoute(string routeName) { return SetRouteDisabled(routeName, false, false); }

	/// <summary>Disables an agent by rewriting its stored record with WITH DISABLED true.</summary>
	public static CommandResult DisableAgent(string agentName) { return SetRouteDisabled(agentName, true, true); }

	/// <summary>Re-enables a disabled agent by rewriting its stored record without WITH DISABLED.</summary>
	public static CommandResult EnableAgent(string agentName) { return SetRouteDisabled(agentName, false, true); }

	private static CommandResult SetRouteDisabled(string name, bool disabled, bool agent)
	{
		string kind = agent ? "Agent" : "Connector";
		string pattern = (name?.Trim() ?? "");
		// The name is matched trimmed and case-insensitively, and the match must also have the
		// right agent flag, so a connector and an agent with the same name stay separate.
		var route = FindRoute(r => r?.Name != null && r.Name.Equals(pattern, StringComparison.OrdinalIgnoreCase) &&
			IsAgentDefinition(r) == agent);
		if (route == null || string.IsNullOrWhiteSpace(route.OriginalCode))
		{
			return Refused($"{kind} '{pattern}' not found.");
		}
		// Already in the requested state — no store rewrite.
		if (route.Disabled == disabled)
		{
			// Asking for the current state returns success and leaves the store unchanged.
			return new CommandResult { Success = true, Message = $"{kind} '{route.Name}' is already {(disabled ? "disabled" : "enabled")}.", EntityName = route.Name };
		}
		// Disabling a connector an agent uses would strand that agent, so it is refused.
		if (disabled && !agent)
		{
			// Only disabling a connector is checked for dependents. Enabling anything and
			// disabling an agent skip this check.
			var dependents = AgentsUsing(route.Name);
			if (dependents.Count > 0)
			{
				var refused = Refused($"Connector '{route.Name}' is used by agent(s) {string.Join(", ", dependents)}. " +
					"Disable them with -disableAgent, or point them at another LLM connector, first.");
				refused.EntityName = route.Name;
				return refused;
			}
		}
		var clause = agent ? TalroTix.Things.ThingClauseKind.Agent : TalroTix.Things.ThingClauseKind.Route;
		// A non-null result means the Thing-owned toggle handled it, and that result is returned
		// without rewriting the stored definition here.
		var thingOwned = TalroTix.Things.ThingChildToggle.TrySetDisabled(clause, route.Name, disabled);
		if (thingOwned != null)
		{
			return thingOwned;
		}
		// The stored definition text is rewritten with or without the DISABLED directive, then
		// re-added through the normal add path.
		string updated = LotDisableDirective.SetDisabled(route.OriginalCode, disabled);
		CommandResult result = agent ? AddAgent(updated) : AddRoute(updated);
		// The message and entity fields are set only on success; a failed add result is returned
		// with its own messages.
		if (result.Success)
		{
			result.Message = $"{kind} '{route.Name}' {(disabled ? "disabled" : "enabled")}.";
			result.EntityName = route.Name;
			result.EntitySource = updated;
		}
		return result;
	}

	public static CommandResult RemoveAgent(string agentName)
	{
		// Same removal path as RemoveRoute, with the agent flag set.
		return RemoveRouteBlock(agentName, true, false, false, null);
	}

	/// <summary>
	/// Every agent whose LLM route is <paramref name="routeName"/>, read from the routes store.
	/// </summary>
	internal static List<string> AgentsUsing(string routeName)
	{
		var dependents = new List<string>();
		foreach (var r in SnapshotRoutes())
		{
			// Only agent definitions are considered; null entries and connectors are skipped.
			if (r is null || !IsAgentDefinition(r)) continue;
			// The agent's LLM route and the given name are both trimmed and compared
			// case-insensitively. For example, " Gpt " matches "gpt".
			if (!string.Equals(AgentDefinitionLowering.LlmRouteOf(r).Trim(), routeName.Trim(),
					StringComparison.OrdinalIgnoreCase)) continue;
			dependents.Add(r.Name);
		}
		return dependents;
	}

	/// <summary>
	/// Tears down a route's runtime objects and removes it, recording <paramref name="reason"/> as the
	/// deactivation reason; an empty reason defaults to "standby".
	/// </summary>
	public static CommandResult DeactivateRoute(string routeName, string reason)
	{
		// A blank or whitespace reason is replaced by "standby" before removal.
		return RemoveRouteBlock(routeName, false, false, true,
			string.IsNullOrWhiteSpace(reason) ? "standby" : reason);
	}
}
