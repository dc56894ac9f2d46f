using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.V1;
using System;
using System.CodeDom;
using System.Collections.Generic;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Represents the various reinstallation states a single game goes through during the data wipe fix recovery process.
    /// </summary>
    public enum ReinstallState
    {
        /// <summary> The game installation was kicked off but we are still waiting to hear success or failure. </summary>
        Pending,

        /// <summary> The game succeeded at reinstallation. </summary>
        Succeeded,

        /// <summary> The game's reinstallation failed. </summary>
        Failed,

        /// <summary> The game failed to send an install request due to client cancelling. </summary>
        Canceled,
    }

    /// <summary>
    /// A simple pairing of a voided token ID and the time at which it was voided.
    /// </summary>
    public class VoidedToken
    {
        /// <summary>Gets the SessionToken ID that is now considered invalid.</summary>
        public string TokenId { get; set; }

        /// <summary>Gets the time at which the SessionToken was voided, in UTC.</summary>
        public DateTime VoidedAtUtc { get; set; }
    }

    /// <summary>
    /// Represents the comprehensive, persistent state of all applications for a single user account.
    /// </summary>
    public partial class UserAppLibrarySnapshot
    {
        /// <summary>
        /// Dictionary containing all games identified by their unique applibrary id
        /// </summary>
        public Dictionary<string, AppSnapshot<ReinstallState>> InstalledGames { get; set; }

        /// <summary>
        /// When this specific snapshot for this accountId was taken.
        /// </summary>
        public DateTime CommitTimeUtc { get; set; }
    }

    /// <summary>
    /// Representation of a single applications reinstall state for a user
    /// </summary>
    /// <typeparam name="V">Type of the reinstall state.</typeparam>
    public struct AppSnapshot<V>
    {
        /// <summary>
        /// All details needed to install an application
        /// </summary>
        public SingleApp Install { get; set; }

        /// <summary>
        /// State for reinstallation action
        /// </summary>
        public V ReinstallState { get; set; }
    }

    /// <summary> Trigger actions that feed into a decision whether to show data wipe dialog or not. </summary>
    public enum TriggeringUserAction
    {
        /// <summary>The trigger comes unknown.</summary>
        Unknown = 0,

        /// <summary>The trigger is from a game install.</summary>
        GameInstall = 1,

        /// <summary>The trigger is from a game uninstall.</summary>
        GameUninstall = 2,

        /// <summary>The trigger is from a game launch.</summary>
        GameLaunch = 3,

        /// <summary>The trigger is from a user account change.</summary>
        AccountChange = 4,
    }
}
