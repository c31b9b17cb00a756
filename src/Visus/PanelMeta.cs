/*
 * Holds one panel's metadata as a plain mutable property bag. It carries its name, state,
 * visibility, sharing lists, source and compiled text, parsed definition, update time, warnings
 * and a count of unresolved model bindings.
 */
using Grpc.Net.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json;

namespace TalroTix.Visus
{
    public class PanelMeta
    {
        public string Name { get; set; }
        public VisuState State { get; set; }
        public VisibilityMode Visibility { get; set; }
        /// <summary>
        /// The three list properties start as empty lists, not null, so callers can add to a new
        /// instance straight away.
        /// </summary>
        public List<string> SharedGroups { get; set; } = new List<string>();
        public List<string> SharedUsers { get; set; } = new List<string>();
        public string SourceText { get; set; }
        public string CompiledA2UI { get; set; }
        public PanelDefinition Definition { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public int UnresolvedModelBindings { get; set; }
    }
}
