/*
 * Declares plain data-carrier classes with nullable auto-properties, static fields holding
 * process-wide settings and text, and source-generated regex patterns for classifying log lines
 * and parsing prefixes. None of these types hold logic of their own; other code sets and reads
 * their values. The regex methods return compiled patterns; those with a 100 ms timeout throw
 * RegexMatchTimeoutException if a match runs longer.
 */
using System.Diagnostics;
using MQTTnet.Server;
using System.Web;
using System.Net.NetworkInformation;
using Google.Protobuf.Collections;
using static TalroTix.CalrorelRemote;
using Google.Protobuf;
using MQTTnet.Protocol;
using Microsoft.AspNetCore.Authorization;
using System.Text.RegularExpressions;

namespace TalroTix
{
    #region CalrorelServer

    #region HttpServer

    #endregion

    #region GameMode
    /// <summary>
    /// Static fields are shared by the whole process, so a change by any caller is seen by all;
    /// IsEnabled starts false and Bitrate starts 0.
    /// </summary>
    class GameMode
    {
        public static bool IsEnabled = false;
        public static int Bitrate = 0;
    }
    #endregion

    #region API

    #region AnalyticsBase
    internal class AnalyticsBase
    {
        public string? Broker { get; set; }
        public string? Module { get; set; }
        public string? MType { get; set; }
        public string? Activity { get; set; }
        public string? Connection { get; set; }
        public string? User { get; set; }
        public string? SType { get; set; }
        public string? Json { get; set; }
        public string? Hwk { get; set; }
        public string? Rulename { get; set; }

    }
    #endregion

    #region Session
    internal class Session
    {
        public string? SessionId { get; set; }
        public string? ServerResponse { get; set; }
    }
    #endregion

    #region Connection
    internal class Connection
    {
        public string? Topic { get; set; }
    }
    #endregion

    #region ConnectionStatus
    internal class ConnectionStatus
    {
        public int Len { get; set; }
        public string? Topic { get; set; }
    }
    #endregion

    #region ExpRecord
    internal class ExpRecord
    {
        public string? Name { get; set; }
        public string? Type { get; set; }
        public int Len { get; set; }
        public string? FullName { get; set; }
    }

    internal partial class RuntimeLogCleaner
    {
        /// <summary>
        /// Group 1 captures up to three digits after "Exception Code:"; with no end boundary,
        /// "Exception Code: 1234" captures "123".
        /// </summary>
        [GeneratedRegex(@"Exception Code:\s*(\d{1,3})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
        private static partial Regex ExceptionCodePattern();

        /// <summary>
        /// Matches any listed phrase anywhere in the text, in either case, accepting both
        /// "unauthorised" and "unauthorized".
        /// </summary>
        [GeneratedRegex(@"unauthori[sz]ed|forbidden|authentication failed|access denied|bad user name or password|not authorized", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
        private static partial Regex DriverAccessErrorPattern();

        /// <summary>
        /// Matches a standalone compiler code such as "CS1002", or "compilation failed" and
        /// "compilation previously failed".
        /// </summary>
        [GeneratedRegex(@"\bCS\d{4}\b|compilation (previously )?failed", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
        private static partial Regex CompilationErrorPattern();
    }

    internal static partial class RuntimePatterns
    {
        /// <summary>
        /// Anchored at the start with no timeout; "&lt;abc&gt;rest" gives group 1 "abc".
        /// </summary>
        [GeneratedRegex(@"^<([^>]+)>")]
        internal static partial Regex LeadingTagPattern();

        /// <summary>
        /// Matches eight hex digits, an optional hyphen, then four more at the start, e.g.
        /// "1a2b3c4d-5e6f".
        /// </summary>
        [GeneratedRegex(@"^[0-9a-f]{8}-?[0-9a-f]{4}", RegexOptions.IgnoreCase)]
        internal static partial Regex HexIdPrefixPattern();
    }
    #endregion

    #region TopicStatus
    internal class TopicStatus
    {
        public string? Timestamp { get; set; }
    }
    #endregion

    #endregion

    #region DataMatrix
    class DataMatrix
    {
        /// <summary>
        /// Starts as an empty list, so callers can add messages without creating it first.
        /// </summary>
        public List<CalrorelRemote.MessageWrapper> Messages { get; set; } = new List<CalrorelRemote.MessageWrapper>() { };
        public string MatrixName { get; set; } = "";
    }
    #endregion

    #endregion

    #region CalrorelRPC

    #region Calrorelclient

    #region CalroRelClient

    #endregion

    #endregion

    namespace WatchDogAgentService
    {
        #region WatchDogAgentService
        #endregion 
    }
    #region VersionInfo

    #endregion

    #region DebugTexts
    class SDT
    {
        public static string reason = "";
    }
    #endregion
    #endregion
}
