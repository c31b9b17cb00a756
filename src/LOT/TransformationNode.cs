namespace TalroTix.LOT
{
    /// <summary>
    /// Only the fields for the chosen transformation kind are meaningful.
    /// </summary>
    public class TransformationNode : ASTNode
    {
        public TransformationKind TransformationType { get; set; }

        // For FILTER and REPLACE
        public FilterMethod FilterMethod { get; set; }
        /// <summary>
        /// FilterPattern and FilterSource apply only to the FILTER kind.
        /// </summary>
        public ASTNode FilterPattern { get; set; }
        public string FilterSource { get; set; }

        /// <summary>
        /// ReplaceFind and ReplaceWith apply only to REPLACE and are not exposed as children.
        /// </summary>
        public ASTNode ReplaceFind { get; set; }
        public ASTNode ReplaceWith { get; set; }
        
        public TopicPositionExpression TopicPosition { get; set; }
        
        // CSV parsing options (for CsvToModel transformation)
        public string CsvSeparator { get; set; } = ",";  // Default separator
        /// <summary>
        /// Headers are off by default, so the first line is read as data.
        /// </summary>
        public bool CsvHasHeaders { get; set; } = false;  // Whether first line is headers

    }
}
