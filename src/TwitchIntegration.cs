/*
 * Defines the value types that describe the Twitch link's progress and a cannon-launch redemption,
 * so callers can read the connection state as one immutable snapshot.
 */
namespace PeakTwitchIntegration
{
    /// <summary>
    /// All fields are set together in the constructor, so a reader always sees one consistent
    /// state, status and reward line.
    /// </summary>
    internal readonly struct TwitchConnectionSnapshot
    {
        internal TwitchConnectionSnapshot(
            TwitchConnectionState state,
            string status,
            string accountName,
            string userCode,
            string verificationUri,
            string lastRedemption,
            string cannonRewardStatus)
        {
            State = state;
            Status = status;
            AccountName = accountName;
            UserCode = userCode;
            VerificationUri = verificationUri;
            LastRedemption = lastRedemption;
            CannonRewardStatus = cannonRewardStatus;
        }

        internal TwitchConnectionState State { get; }
        internal string Status { get; }
        internal string AccountName { get; }
        internal string UserCode { get; }
        internal string VerificationUri { get; }
        internal string LastRedemption { get; }
        internal string CannonRewardStatus { get; }
        internal bool IsConnected => State == TwitchConnectionState.Connected;
        /// <summary>
        /// True for the four states in which an authorization or connection attempt is still in
        /// progress; Connected and Disconnected are not busy.
        /// </summary>
        internal bool IsBusy =>
            State == TwitchConnectionState.RequestingAuthorization ||
            State == TwitchConnectionState.WaitingForAuthorization ||
            State == TwitchConnectionState.Connecting ||
            State == TwitchConnectionState.Reconnecting;
    }

    /// <summary>
    /// Mutable record of a single redemption, matching the viewer with a player and carrying the
    /// reward and redemption ids.
    /// </summary>
    internal sealed class CannonLaunchRedemption
    {
        /// <summary>
        /// Each property starts as an empty string, so a record that was never filled in holds
        /// empty values rather than null.
        /// </summary>
        internal string Viewer { get; set; } = string.Empty;
        internal string PlayerName { get; set; } = string.Empty;
        internal string RewardId { get; set; } = string.Empty;
        internal string RedemptionId { get; set; } = string.Empty;
    }

    internal enum TwitchConnectionState
    {
        Disconnected,
        RequestingAuthorization,
        WaitingForAuthorization,
        Connecting,
        Connected,
        Reconnecting
    }
}
