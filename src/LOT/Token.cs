namespace TalroTix.LOT
{
    /// <summary>
    /// One lexer token: its kind, its source text and the 1-based line and column where it starts.
    /// </summary>
    public class Token
    {
        public TokenType Type { get; set; }
        public string Value { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }

        public Token()
        {
        }

        public Token(TokenType type, string value)
        {
            Type = type;
            Value = value;
        }

        public override string ToString() => $"{Type}({Value}) at {Line}:{Column}";
    }
}
