/*
 * An AST node describing a filter: its method, pattern, source name and a min/max range of
 * doubles.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    public class FilterNode : ASTNode
    {
        public FilterMethod Method { get; set;}
        public string Pattern {get;set;}
        public string Source { get; set;}
        public double RangeMin { get; set;}
        public double RangeMax { get; set;}        
    }
}
