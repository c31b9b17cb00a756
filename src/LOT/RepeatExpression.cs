/*
 * A node holding a count expression and the body statements it repeats, both set through the
 * constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class RepeatExpression: ASTNode
    {
         public ASTNode RepeatCount { get; set; } = default!;
         public List<ASTNode> Body {get;set;} = default!;

         public RepeatExpression(ASTNode repeatCount, List<ASTNode> body)
         {
            RepeatCount = repeatCount;
            Body = body;
         }
    }
}
