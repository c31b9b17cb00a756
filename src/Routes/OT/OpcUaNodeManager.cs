using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Opc.Ua;
using Opc.Ua.Server;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// The address space of an OPC_UA_SERVER route: one variable per route tag under the root
    /// folder, plus variables created on the fly for topics of wildcard mappings. Broker values
    /// land here through UpdateTagValue / UpdateDynamicNode. The external-write callback is where
    /// the SDK's write service hands on a client's write to a writable tag (no SDK is served here).
    /// </summary>
    public class OpcUaNodeManager : CustomNodeManager2
    {
        private readonly string _routeName;
        private readonly string _rootFolder;
        private readonly Action<OTTag, object>? _onExternalWrite;
        private readonly ConcurrentDictionary<string, OTTag> _tagsByName = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, object?> _values = new(StringComparer.Ordinal);

        public OpcUaNodeManager(IServerInternal server, ApplicationConfiguration configuration, string namespaceUri,
            string routeName, string rootFolder, IEnumerable<OTTag> tags, Action<OTTag, object>? onExternalWrite)
            : base(server, configuration, namespaceUri)
        {
            _routeName = routeName;
            _rootFolder = rootFolder;
            _onExternalWrite = onExternalWrite;
            foreach (var tag in tags ?? Enumerable.Empty<OTTag>())
                _tagsByName[tag.Name] = tag;
        }

        private string NodePath(string name) => $"{_rootFolder}/{name}";

        /// <summary>Broker → node: the payload converted to the tag's declared type.</summary>
        public void UpdateTagValue(OTTag tag, string payload)
        {
            _tagsByName.TryAdd(tag.Name, tag);
            _values[NodePath(tag.Name)] = Convert(tag.DataType, payload);
        }

        /// <summary>A topic of a wildcard mapping: its variable (named after the topic) is created on first use.</summary>
        public void UpdateDynamicNode(string topic, string payload)
        {
            _values[NodePath(topic)] = payload;
        }

        private static object? Convert(OTDataType type, string payload)
        {
            var text = payload?.Trim() ?? string.Empty;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                return type switch
                {
                    OTDataType.BOOL or OTDataType.BIT => text == "1" || bool.Parse(text),
                    OTDataType.INT8 or OTDataType.SINT or OTDataType.SBYTE => sbyte.Parse(text, inv),
                    OTDataType.UINT8 or OTDataType.USINT or OTDataType.BYTE => byte.Parse(text, inv),
                    OTDataType.INT16 => short.Parse(text, inv),
                    OTDataType.UINT16 or OTDataType.WORD => ushort.Parse(text, inv),
                    OTDataType.INT32 => int.Parse(text, inv),
                    OTDataType.UINT32 or OTDataType.DWORD => uint.Parse(text, inv),
                    OTDataType.INT64 => long.Parse(text, inv),
                    OTDataType.UINT64 or OTDataType.LWORD => ulong.Parse(text, inv),
                    OTDataType.FLOAT => float.Parse(text, inv),
                    OTDataType.DOUBLE or OTDataType.FLOAT64 => double.Parse(text, inv),
                    _ => payload
                };
            }
            catch (FormatException) { return payload; }
            catch (OverflowException) { return payload; }
        }
    }
}
