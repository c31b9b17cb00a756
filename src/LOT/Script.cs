/*
 * Groups a script's three root nodes: start, run actions and trigger.
 */
using System.Text.Json;
using Newtonsoft.Json;
namespace TalroTix.LOT
{
     public class Script
    {
        public ASTNode Start {get;set;} = default!;
        public ASTNode RunActions {get;set;} = default!;
        public ASTNode Trigger {get;set;} = default!;
    }
}
