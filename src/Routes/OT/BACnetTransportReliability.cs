using System;
using System.IO;
using System.Net.Sockets;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Field-level transport-failure tracker that signals a disconnect+reconnect after a run
    /// of consecutive transport exceptions, so a broken transport socket is rebuilt on the
    /// next operation instead of every subsequent call failing against it.
    /// </summary>
    internal sealed class BACnetTransportReliability
    {
        public const int ConsecutiveFailureDisconnectThreshold = 3;

        private int _consecutiveFailures;

        public int ConsecutiveFailures => _consecutiveFailures;

        /// <summary>A transport operation succeeded — the socket is healthy again.</summary>
        public void NoteSuccess()
        {
            // Any single success clears the run, so failures must be strictly consecutive to reach
            // the threshold.
            _consecutiveFailures = 0;
        }

        /// <summary>
        /// Records a transport failure. Returns true when the threshold is reached while
        /// <paramref name="isConnected"/> is true, resetting the counter and telling the caller to
        /// close and reopen the transport. Counting continues past the threshold while
        /// disconnected.
        /// </summary>
        public bool NoteFailure(bool isConnected)
        {
            _consecutiveFailures++;

            // While disconnected the counter keeps growing past 3, so the first failure after
            // reconnecting already returns true.
            if (_consecutiveFailures >= ConsecutiveFailureDisconnectThreshold && isConnected)
            {
                // Resetting on the signal means a still-broken link triggers a reconnect only
                // every third failure, not on each one.
                _consecutiveFailures = 0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for exception types that indicate a broken BACnet transport socket.
        /// </summary>
        public static bool IsTransportException(Exception ex) =>
            ex is TimeoutException or SocketException or IOException;
    }
}
