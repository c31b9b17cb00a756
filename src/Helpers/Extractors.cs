/*
 * Pulls the first IPv4 dotted quad out of free text, either as a string or, through GetIP, parsed
 * into an IPAddress; both return null when nothing matches.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace TalroTix.Helpers;

public static class Extractors
{
    public static string GetIPAddress(string extractFrom)
    {
        Regex pattern = 
            new Regex(@"(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)");
        // The pattern has no anchors, so the quad may sit inside longer text, and only the first
        // match is kept.
        var resultString = (from Match m in pattern.Matches(extractFrom) select m.Value).ToArray();

        if (resultString.Length != 0)
        {
            return resultString[0];
        }

        return null;
    }


    public static IPAddress GetIP(string extractFrom)
    {
        var strIP = GetIPAddress(extractFrom);
        if (strIP == null)
            return null;
        return IPAddress.Parse(strIP);
    }
}
