/*
 * Publish node carrying topic and message expressions, QoS and retain settings, and
 * transformations. For model publishes it also holds a model name and field assignments. It
 * defaults to QoS 0 with retain off.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class PublishStatement : ASTNode
    {
        public ASTNode Topic { get; set; }
        public ASTNode Message { get; set; }
        public int QOS { get; set; } = 0;
        public bool Retain { get; set; } = false;
        public bool toPublish { get; set; }
        public List<TransformationNode> Transformations { get; set; } = new();
        
        // Model-based publishing support
        public bool IsModelPublish { get; set; } = false;
        public string ModelName { get; set; }
        public List<ModelProvider.ModelField> FieldAssignments { get; set; } = new System.Collections.Generic.List<ModelProvider.ModelField>();

        /// <summary>
        /// The order is topic, then message, then the field assignment values, then the
        /// transformations. Null topic, message, assignments and values are skipped.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            var children = new List<ASTNode>();
            if (Topic != null) children.Add(Topic); // Topic
            if (Message != null) children.Add(Message); // Message

            // Field assignments are ignored whenever IsModelPublish is false, even if the list has
            // entries.
            if (IsModelPublish && FieldAssignments != null)
            {
                foreach (var fa in FieldAssignments)
                    if (fa != null && fa.Value != null)
                        children.Add(fa.Value); // Field assignment value expressions
            }
            if (Transformations != null) children.AddRange(Transformations);
            return children;
        }
    }
}
