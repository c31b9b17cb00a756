using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Npgsql;
using Microsoft.Data.SqlClient;
using Serilog;

namespace TalroTix.Routes.DB;

// --- SQLClient transport vs statement failure ---------------------------------
// Classifies a thrown exception as a lost transport (reconnect) or a failed
// statement (keep Connected), for PostgreSQL, MySQL/MariaDB and SQL Server.
internal static class SqlTransportFailure
{
    // Decide whether a thrown exception means the TRANSPORT is gone (reconnect)
    // rather than a bad statement/row (keep Connected). Every inner layer is
    // inspected, up to 64 exceptions. No I/O; only the transient backpressure
    // cases log a warning.
    public static bool IsTransportFailure(Exception ex)
    {
        // A null exception is never a transport failure, so the caller keeps the connector
        // Connected.
        if (ex == null) return false;

        var pending = new Stack<Exception>();
        pending.Push(ex);
        int visited = 0;

        // The 64-visit cap bounds the walk over deep or wide aggregate trees; anything past it
        // counts as not transport.
        while (pending.Count > 0 && visited < 64)
        {
            visited++;
            var current = pending.Pop();

            // An AggregateException is only a container: its inner exceptions are pushed and
            // examined, never its own type.
            if (current is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                    pending.Push(inner);
                continue;
            }

            if (current is PostgresException pg)
            {
                var st = pg.SqlState;
                // SQLSTATE class 08 is connection exceptions; 57P01 to 57P03 are server shutdown
                // or startup states, so the session is gone.
                if (st != null &&
                    (st.StartsWith("08", StringComparison.Ordinal) ||
                     st == "57P01" || st == "57P02" || st == "57P03"))
                    return true;

                // 53300 too_many_connections: transient backpressure — stay Connected.
                if (st == "53300")
                    Log.Warning("SQLClient: PostgreSQL too_many_connections (53300); connector stays Connected.");

                // non-transport: other PostgresException (e.g. 22008 bad data, 42601 bad SQL)
            }
            else if (current is NpgsqlException)
                return true; // non-Postgres SQLSTATE Npgsql failures remain transport.
            // MariaDB/MySQL: only connection-level error numbers count as transport;
            // statement errors (e.g. 1064 syntax, 1062 duplicate key) do not.
            else if (current is MySqlException mysql)
            {
                switch (mysql.Number)
                {
                    case 1040: // too many connections
                    case 1042: // unknown host / DNS — connection-level, not a bad statement
                    case 1043: // bad handshake
                    case 1053: // server shutdown in progress
                    case 1077: // shutdown in progress
                    case 1081: // socket create failed
                    case 1129: // host blocked
                    case 1130: // host not allowed to connect
                    case 1152: // aborted client
                    case 1158: // communication errors and aborted client
                    case 1159: // net read error
                    case 1160: // net write error
                    case 1161: // net packet too large
                    case 1184: // aborted creating new thread
                    case 1203: // too many users
                    case 1226: // user resource limit
                    case 2002: // can't connect via local socket
                    case 2003: // can't connect via TCP/IP
                    case 2006: // server gone away
                    case 2013: // lost connection during operation
                    case 2055: // lost connection at OS level
                        return true;
                }
                // non-transport: other MySqlException (e.g. 1064 SQL syntax error)
            }
            else if (current is SqlException sqlEx)
            {
                // SQL Server: statement signatures are checked FIRST so constraint/schema
                // errors never reconnect. Severity >= 20 and the listed network/service
                // error numbers are transport.
                if (!IsSqlClientNonTransport(sqlEx))
                {
                    // Severity 20 and above terminates the session on SQL Server, so it is
                    // transport whatever the number.
                    if (sqlEx.Class >= 20)
                        return true;
                    switch (sqlEx.Number)
                    {
                        case -1:     // error establishing the connection
                        case 2:      // connection failed / server not found
                        case 53:     // instance not found
                        case 64:     // general network error
                        case 233:    // connection initialization
                        case 10053:  // connection aborted (Win32 socket)
                        case 10054:  // connection reset by peer (Win32 socket)
                        case 10060:  // network unreachable / timeout
                        case 40197:  // service temporarily unavailable
                        case 40501:  // service busy – retry
                        case 40613:  // service busy – retry
                        case 49918:  // not enough resources
                        case 49919:  // too many create/update operations
                        case 49920:  // too many operations in flight
                            return true;
                    }
                }
                // non-transport: other SqlException classes (syntax, constraint, etc.)
            }
            else
            {
                // Non-SQL transport signals.
                if (current is System.Net.Sockets.SocketException ||
                    current is TimeoutException ||
                    current is System.IO.IOException ||
                    current is ObjectDisposedException)
                    return true;

                // Generic DbConnection pool exhaustion / connection-closed wrappers (.NET).
                if (current is InvalidOperationException ioe)
                {
                    var msg = ioe.Message ?? "";
                    // Pool exhaustion is matched before the connection-closed text so a pool
                    // timeout message is never read as a lost transport.
                    if (msg.Contains("pool", StringComparison.OrdinalIgnoreCase) &&
                        (msg.Contains("exhaust", StringComparison.OrdinalIgnoreCase) ||
                         msg.Contains("timeout", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Transient backpressure — stay Connected.
                        Log.Warning("SQLClient: connection pool exhausted; connector stays Connected (non-transport). {Error}",
                            msg);
                    }
                    else if (msg.Contains("connection", StringComparison.OrdinalIgnoreCase) &&
                        (msg.Contains("closed", StringComparison.OrdinalIgnoreCase) ||
                         msg.Contains("broken", StringComparison.OrdinalIgnoreCase) ||
                         msg.Contains("not open", StringComparison.OrdinalIgnoreCase)))
                        return true;

                    // non-transport: InvalidOperationException not obviously pool/connection-related
                }
            }

            // Typed exceptions that were not decisive still fall through here, so a wrapped socket
            // or timeout below them can still mark transport.
            if (current.InnerException != null)
                pending.Push(current.InnerException);
        }

        // Reached when no layer matched or the visit cap ran out.
        return false;
    }

    // Return true when SQL Server error signatures identify a bad statement, even if
    // an inner socket/TDS layer or Errors[].Message contains transport-looking text.
    private static bool IsSqlClientNonTransport(SqlException sqlEx)
    {
        // The top-level number is checked first; the Errors loop then catches the same signatures
        // carried by any nested error.
        switch (sqlEx.Number)
        {
            case 2601:
            case 2627:
            case 547:
            case 4060:
            // A command timeout is listed here, so it keeps the connector Connected even though
            // TimeoutException elsewhere means transport.
            case -2:     // timeout expired
            case 245:    // conversion failed (data type/schema)
            case 515:    // cannot insert NULL (constraint)
                return true;
        }

        foreach (SqlError err in sqlEx.Errors)
        {
            switch (err.Number)
            {
                case 2601:
                case 2627:
                case 547:
                case 4060:
                case -2:     // timeout expired
                case 245:    // conversion failed (data type/schema)
                case 515:    // cannot insert NULL (constraint)
                    return true;
            }
        }

        return false;
    }
}
