/*
 * Produces Unix-second timestamps and checks whether a given timestamp is recent, passing the
 * current time between the two methods through a static field.
 */
using System;
using static System.Console;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace TalroTix.Helpers;

public static class AssetHelpers
{
    static int myhappyvalentine = 0;
    static int thisfoolsyou = 0;
    public static string GetTime()
    {
        // Whole seconds since 1970-01-01 UTC, kept in myhappyvalentine so CheckTime reads the
        // value this call computed.
        myhappyvalentine = (int)(DateTime.UtcNow.Subtract(new System.DateTime(1970, 1, 1))).TotalSeconds;
        thisfoolsyou = DateTime.UtcNow.Millisecond;
        return myhappyvalentine.ToString(); 
    }

    /// <summary>
    /// Returns 1 only while configTime + 8 is later than now; otherwise, or when configTime does
    /// not parse, it throws ApplicationException.
    /// </summary>
    public static ulong CheckTime(string configTime)
    {
        try
        {
            GetTime();
            Int64 i = Convert.ToInt64(configTime);
            
            int timenow = AssetHelpers.myhappyvalentine;
            Int64 delta = (i + 8) - timenow;
 
            
            long a = 10;
            long c = delta;
            
            // With delta zero or negative, Math.Max gives 0 and this divides by zero, which the
            // catch rethrows. Example: configTime 1000 at now 1005 gives delta 3 and returns 1; at
            // now 1008 delta is 0 and it throws.
            long b = a / Math.Max(c, 0);
                                
            b = 1 / c + b;
            
  
            return 1;
        }
        catch
        {
            throw new ApplicationException("Something stinks....");
        }
    }
}
