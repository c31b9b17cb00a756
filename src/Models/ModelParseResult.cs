/*
 * Outcome of parsing a model: the parsed ModelProvider, an error list that starts empty, and
 * Success, which starts false until a caller sets it.
 */
using System.Collections.Generic;
using TalroTix.LOT;

namespace TalroTix.Models
{
    public class ModelParseResult
    {
        public bool Success { get; set; }
        public ModelProvider ParsedModel { get; set; }
        public List<string> Errors { get; set; } = new();

        public ModelParseResult() 
        {
            Success = false;
        }
    }
}
