/*
 * One parser config entry: C# output text, follower token names, and whether to skip formatting.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class TokenInfo
    {
        public string CSharp { get; set; }
        public List<string> Next {get;set;}
        public bool UseDirectAppend { get; set; }
    }
}
