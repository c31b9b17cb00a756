/*
 * Groups a script's start, run-actions and trigger root nodes.
 */
namespace TalroTix.LOT
{
    public class Script
    {
        public ASTNode Start { get; set; }

        public ASTNode RunActions { get; set; }

        public ASTNode Trigger { get; set; }

    }
}
