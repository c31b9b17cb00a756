/*
 * Defines syntax-tree node types for rule scripts. The main node describes one rule provider: its
 * name, source text, priority, statements, operation, topic and compiled script. The other nodes
 * cover allow/deny, payload model checks, Python calls, and setting, deleting and getting
 * environment variables. Two node types override GetChildren so that a tree walk reaches their
 * nested expressions.
 */
using TalroTix.Rules;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT;

public class RuleProvider : ASTNode
{
    public string Name { get; set; }
    public string OriginalCode { get; set; }
    public int Priority { get; set; }
    public List<ASTNode> Statements { get; set; } = new();
    public OperationType Operation { get; set; }
    public string Topic { get; set; }
    public LOTScript CompiledCode { get; set; }

    public string PayloadModelName { get; set; }
    public List<string> PayloadModelNames { get; set; } = new();
    public List<PublishStatement> DenySideEffects { get; set; } = new();
    public bool HasPayloadPredicate { get; set; }
}

public class AllowDenyStatement : ASTNode
{
    public bool IsAllow { get; set; }
}

public class PayloadIsModelExpression : ASTNode
{
    public string ModelName { get; set; } = "";
    public BinaryExpression OutsidePublishPayloadComparison { get; set; }
}

public class CallPythonStatement : ASTNode
{
    public string ScriptName { get; set; }
    public string FunctionName { get; set; }
    public List<ASTNode> Arguments { get; set; } = new();
    public string ReturnVariable { get; set; }

    public override IEnumerable<ASTNode> GetChildren()
    {
        // Only the argument expressions are returned as children. The script name, function name
        // and return variable are plain strings, not nodes.
        return Arguments;
    }

}

public class EnvSetStatement : ASTNode
{
    public string VarName { get; set; }         // name of the environment variable
    public ASTNode ValueExpression { get; set; } // the value to set
    public bool IsSecret { get; set; } = false; // whether this is env_set_secret
    public override IEnumerable<ASTNode> GetChildren()
    {
        // When there is no value expression, this returns an empty sequence rather than one that
        // holds null, so callers walking the children need no null check.
        return ValueExpression == null
            ? Enumerable.Empty<ASTNode>()
            : new[] { ValueExpression };
    }
}

public class EnvDeleteStatement : ASTNode
{
    public string VarName { get; set; }    // name of the environment variable
    public bool IsSecret { get; set; } = false; // whether this is env_delete_secret
}

public class EnvGetExpression : ASTNode
{
    public string VarName { get; set; }    // environment variable name
    public bool IsSecret { get; set; } = false; // whether this is env_get_secret
    public ExpressionVarHolder.KeywordType SpecificType { get; set; }
}
