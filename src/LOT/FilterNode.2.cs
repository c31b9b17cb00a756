namespace TalroTix.LOT
{
    /// <summary>
    /// RangeMin and RangeMax are only meaningful for the RANGE method.
    /// </summary>
    public class FilterNode : ASTNode
    {
        public FilterMethod Method { get; set; }
        public string Pattern { get; set; }      // Direct value or field name (for FIELD method)
        public string Source { get; set; }       // __payload__ or topic
        public double RangeMin { get; set; }     // For RANGE method
        public double RangeMax { get; set; }     // For RANGE method
    }
}
