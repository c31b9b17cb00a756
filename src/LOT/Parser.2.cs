using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;

namespace TalroTix.LOT
{
    /// <summary>
    /// Emits code straight from the token stream using the config table, without building a tree.
    /// </summary>
    public class Parser
    {
        private Dictionary<string, TokenInfo> _config;
        List<Token> _tokens;
        int _position;

        private StringBuilder _csharpCode = new StringBuilder();

        public Parser(Dictionary<string, TokenInfo> config, List<Token> tokens)
        {
            _config = config;
            _tokens = tokens;
        }
        public string Parse()
        {
            // Each ParseToken call advances _position at least once, so this loop always ends.
            while (_position < _tokens.Count)
            {
                Token currentToken = _tokens[_position];
                ParseToken(currentToken);
            }

            return _csharpCode.ToString();
        }
        private void ParseToken(Token token)
        {
            // Every token type that appears must have a config entry, or parsing throws.
            if (!_config.ContainsKey(token.Type.ToString()))
            {
                throw new System.Exception($"No config for token {token.Type}");
            }

            TokenInfo tokenInfo = _config[token.Type.ToString()];

            // Handle C# code
            if (tokenInfo.CSharp != null)
            {
                // Direct append skips formatting, so braces in the template are emitted literally.
                if (tokenInfo.UseDirectAppend)
                {
                    // Use direct append for special methods
                    _csharpCode.Append(tokenInfo.CSharp);

                }
                else if (tokenInfo.CSharp.Contains("{1}"))
                {
                    // A "{1}" template also consumes the following token's value; at the end of
                    // the stream it receives null.
                    _csharpCode.AppendFormat(tokenInfo.CSharp, token.Value, _position + 1 < _tokens.Count ? _tokens[_position + 1]?.Value : null);
                    _position++; // consume the next token as well
                }
                else
                {
                    // Plain templates go through AppendFormat, so any other unescaped brace throws
                    // a FormatException.
                    _csharpCode.AppendFormat(tokenInfo.CSharp, token.Value);
                }
            }
            // Move to the next token
            _position++;


            // Check for the next expected token(s)
            if (tokenInfo.Next != null)
            {
                // An optional part of a construct (e.g. the "%" after MATH, or ".NAME" after a
                // model name) simply absent from the end of the token stream is a valid parse end.
                foreach (var nextTokenType in tokenInfo.Next)
                {
                    // Next types are checked in their listed order, each at most once, and
                    // non-matching ones are skipped.
                    if (_position >= _tokens.Count)
                        return;
                    if (_tokens[_position].Type.ToString() == nextTokenType)
                    {
                        ParseToken(_tokens[_position]);
                    }
                }
            }
        }
    }





}
