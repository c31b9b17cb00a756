/*
 * Translates a token list into C# source text. Each token's type selects a config entry, and that
 * entry's string is appended, formatted with the token's value. ParseToken then walks the entry's
 * Next names in order and recurses whenever the current token's type matches, so one call can
 * consume a chain of tokens. Parse loops until the shared position passes the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    public class Parser
    {
        /// <summary>
        /// Keyed by the token type names produced by ToString.
        /// </summary>
        Dictionary<string, TokenInfo> _config;
        List<Token> _tokens;
        /// <summary>
        /// Index of the next unconsumed token, advanced by ParseToken and shared across its
        /// recursive calls.
        /// </summary>
        int _position = 0;

        StringBuilder _csharpCode = new StringBuilder();

        public Parser(Dictionary<string, TokenInfo> config, List<Token> tokens)
        {
            _config = config;
            _tokens = tokens;
        }

        public string Parse()
        {
            while (_position < _tokens.Count)
            {
                ParseToken(_tokens[_position]);
            }

            return _csharpCode.ToString();       
        }

        /// <summary>
        /// Recursively parses the current token.
        /// </summary>
        private void ParseToken(Token token)
        {
            if(!_config.ContainsKey(token.Type.ToString()))
            {
                // An unknown token type stops parsing with an exception rather than skipping the
                // token.
                throw new Exception($"No config for token {token.Type}");
            }

            var tokenInfo = _config[token.Type.ToString()];

            if (tokenInfo.CSharp != null)
            {
                if (tokenInfo.UseDirectAppend)
                {
                    _csharpCode.Append(tokenInfo.CSharp);
                }
                else if (tokenInfo.CSharp.Contains("{1}"))
                {
                    // A {1} placeholder takes the following token's value, so that token is
                    // consumed here as well.
                    _csharpCode.AppendFormat(tokenInfo.CSharp, token.Value, _tokens[_position+1]?.Value);
                    _position = _position+1;
                }
                else
                {
                    _csharpCode.AppendFormat(tokenInfo.CSharp, token.Value);
                }
            }

            _position = _position+1;
            if (tokenInfo.Next != null)
            {
                foreach (var next in tokenInfo.Next)
                {
                    if (_position >= _tokens.Count)
                    {
                        return;
                    }
                    if (_tokens[_position].Type.ToString() == next)
                    {
                        ParseToken(_tokens[_position]);
                    }
                    
                }
            }
        }
    }
}
