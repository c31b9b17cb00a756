/*
 * Result of an add operation: a success flag, an error list that starts empty rather than null,
 * and an optional message.
 */
using System.Collections.Generic;
using System.Text.Json;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.LOT;
using TalroTix.Classes;
using LiteDB;

namespace TalroTix.Models
{
    public class ModelAddResult
    {
        public bool Success { get; set; }
        public List<string> Errors { get; set; } = new();
        public string? Message { get; set; }
    }
}
