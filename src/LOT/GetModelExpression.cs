/*
 * A node naming a model and a route to read from, narrowed by a list of field conditions.
 */
using System.Collections.Generic;
using TalroTix.LOT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    public class GetModelExpression : ASTNode
    {
        public List<ModelFieldCondition> Conditions {get;set;} = new();
        public string? ModelName { get; set; }
        public string? RouteName {get;set;}
    }

}
