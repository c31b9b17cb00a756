/*
 * One condition: a field name compared by an operator token to a value expression.
 */
using TalroTix.LOT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    public class ModelFieldCondition :  ASTNode
    {
        public string FieldName {get;set;}
        public TokenType Operator {get;set;}
        public ASTNode Value {get;set;}
    }
}
