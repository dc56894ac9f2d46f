using System.IO;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Protobuf;
using Microsoft.Win32;

namespace Google.Hpe.Service.AppShortcuts
{
    /// <summary>
    /// Implementation of <see cref="IAppShortcutsStateStore"/> that stores the state in the registry.
    /// </summary>
    public class AppShortcutsStateRegistryStore : IAppShortcutsStateStore
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Guards every read and write of the state key in this process. ReadState and WriteState
        /// take it again while LoadInitialState and ClearAllStates already hold it, so it has to be
        /// re-entrant for one thread.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// The name of the local state store registry value.
        /// </summary>
        private const string AppShortcutsModuleStateRegistryValueName = "Game Shortcuts";

        /// <summary>
        /// Base path to the local state store registry key.
        /// </summary>
        private const string BaseRegistryPath = @"SOFTWARE\Google\Play Games\StateStore";

        /// <summary>
        /// The user SID.
        /// </summary>
        private readonly SecurityIdentifier _userSid;

        public AppShortcutsStateRegistryStore()
        {
            // The key is per SID, so the state follows the account the service runs as. If no SID
            // is found, the store stays unset and every later read or write is skipped.
            _userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (_userSid == null)
            {
                _log.Warn($"Could not get SID for current user. State store not initialized.");
                return;
            }

            _log.Info($"State store has been initialized.");
        }

        #region Persistence

        /// <summary>
        /// Opens the user's state store registry key.
        /// </summary>
        /// <param name="sid">The SID of the user to create/open a key for</param>
        /// <returns>On success, the opened registry key. Otherwise, null.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "RegistryKey is returned to caller.")]
        private static RegistryKey OpenStateKey(SecurityIdentifier sid)
        {
            // This covers a store built without a SID. Returning null here leaves the callers to
            // log and return, so no key under the base path is opened or created.
            if (sid == null)
            {
                _log.Warn($"Supplied state key is null");
                return null;
            }

            try
            {
                // This creates the key if it is missing, so opening it for a read can leave an
                // empty per-SID key behind. The key path is BaseRegistryPath plus the SID text,
                // one subkey per user.
                RegistryKey key = RegistryUtils.CreateRegistryKey(
                    Path.Combine(BaseRegistryPath, sid.Value), writable: true);
                if (key != null)
                {
                    return key;
                }
            }
            catch (System.Exception ex)
            {
                // Failures are only logged and null is returned. Callers treat a null key as no
                // state, so a denied or missing key never throws past this point.
                _log.Info($"Could not open/create state store key: {ex:full}.");
            }
            return null;
        }

        /// <summary>
        /// Apply an ACL for the user's SID on the state store key to make sure
        /// that the user can access it regardless of whether it was created by
        /// the service or a child process.
        /// </summary>
        /// <param name="key">The key to apply the ACL to.</param>
        /// <param name="userSid">The SID of the user the key was created for.</param>
        private static void EnsureSidHasFullControl(RegistryKey key, SecurityIdentifier userSid)
        {
            // Any ACL error is swallowed, so loading still goes on with whatever access the key
            // already had.
            try
            {
                _log.Info($"Applying state key ACL for {userSid:PIIR}");
                RegistrySecurity stateKeyAcl = key.GetAccessControl();
                // SetAccessRule replaces any existing allow rule for this SID rather than adding a
                // second one, so calling this on every load does not grow the ACL. With no
                // inheritance flags, the grant covers this key only, not its subkeys.
                stateKeyAcl.SetAccessRule(new RegistryAccessRule(
                    userSid,
                    RegistryRights.FullControl,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                key.SetAccessControl(stateKeyAcl);
            }
            catch (System.Exception ex)
            {
                _log.Warn($"Could not apply state key ACL: {ex:full}");
            }
        }

        /// <summary>
        /// Reads the module state for the given user.
        /// </summary>
        /// <param name="sid">The SID of the user to read the state of</param>
        /// <returns>On success, the read state; Otherwise, null</returns>
        private static AppShortcutsModuleState ReadState(SecurityIdentifier sid)
        {
            // Callers may already hold _lock, so the read and the open of the key stay atomic
            // against a concurrent WriteState.
            using (Lock.On(_lock))
            {
                if (sid == null)
                {
                    _log.Warn($"Supplied state key is null");
                    return null;
                }

                using (RegistryKey key = OpenStateKey(sid))
                {
                    if (key == null)
                    {
                        _log.Warn($"Could not open state registry key.");
                        return null;
                    }

                    _log.Info($"Loading state from {key.Name:PIIR} key.");
                    try
                    {
                        // State is stored in a REG_BINARY value, where the data is a serialized protobuf.
                        if (key.GetValue(AppShortcutsModuleStateRegistryValueName) is byte[] binaryBuffer)
                        {
                            // A value that is not REG_BINARY, or that fails to parse, falls
                            // through to the null return. The caller then starts from an empty
                            // state instead of failing.
                            AppShortcutsModuleState loadedState = AppShortcutsModuleState.Parser.ParseFrom(binaryBuffer);
                            if (loadedState != null)
                            {
                                _log.Info($"State loaded successfully.");
                                return loadedState;
                            }
                        }
                    }
                    catch (System.Exception exception)
                    {
                        _log.Error($"Exception while loading/parsing state: {exception:full}");
                    }

                    _log.Info($"State was not loaded.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes the module state to the user's state key in the registry.
        /// </summary>
        /// <param name="sid">The SID of the user to write the state for</param>
        /// <param name="state">The state to write</param>
        private static void WriteState(SecurityIdentifier sid, AppShortcutsModuleState state)
        {
            // This is held across the open, the write and the dispose, so two writers never
            // interleave their SetValue and DeleteValue on the same key.
            using (Lock.On(_lock))
            {
                if (sid == null)
                {
                    _log.Warn($"Supplied state key is null");
                    return;
                }

                using (RegistryKey key = OpenStateKey(sid))
                {
                    if (key == null)
                    {
                        _log.Warn($"Could not open state registry key.");
                        return;
                    }

                    _log.Info($"Opened state key {key.Name:PIIR} for writing.");
                    try
                    {
                        // Don't attempt to write empty or null values.
                        if (state?.IsEmpty() != false)
                        {
                            _log.Info($"State is empty or null. Cleaning state store.");
                            key.DeleteValue(AppShortcutsModuleStateRegistryValueName, false);
                        }
                        else
                        {
                            _log.Info($"Persisting state.");

                            // Serialize the protobuf into a buffer and store in the registry.
                            key.SetValue(AppShortcutsModuleStateRegistryValueName, state.ToByteArray(),
                                RegistryValueKind.Binary);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        // Write failures are logged, not thrown, so PersistState callers cannot
                        // tell that the state was not stored.
                        _log.Warn($"Error occurred when persisting state: {exception:full}");
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Load the initial state from the local state store.
        /// </summary>
        public AppShortcutsModuleState LoadInitialState()
        {
            using (Lock.On(_lock))
            {
                if (_userSid != null)
                {
                    // The key is opened and disposed only to fix its ACL. ReadState then opens it
                    // again by itself, still under the same lock.
                    using (var key = OpenStateKey(_userSid))
                    {
                        if (key != null)
                        {
                            EnsureSidHasFullControl(key, _userSid);
                        }
                    }
                }
                // Callers always get a state object, never null. A missing SID, key or value, or a
                // parse error, all give a new empty state.
                return ReadState(_userSid) ?? new AppShortcutsModuleState();
            }
        }

        /// <summary>
        /// Store the state in the local state store.
        /// </summary>
        /// <remarks>
        /// Doesn't handle detection of conflicts - updates for different processes are expected
        /// to be handled by different module instances.
        /// </remarks>
        public void PersistState(AppShortcutsModuleState state)
        {
            // With a null _userSid, WriteState logs and returns, so nothing is persisted for a
            // store without a SID.
            WriteState(_userSid, state);
        }

        /// <summary>
        /// Clears module state for all users.
        /// </summary>
        /// <remarks>
        /// This is not an efficient operation so it should only be used for testing.
        /// </remarks>
        public void ClearAllStates()
        {
            // The whole sweep runs under one lock hold, so no per-user write can slip in between
            // reading and clearing a subkey.
            using (Lock.On(_lock))
            {
                var errors = new List<System.Exception>();
                try
                {
                    // This only opens the base key and does not create it, so a machine that never
                    // stored state has nothing to enumerate.
                    using (RegistryKey key = RegistryUtils.GetRegistryKey(
                        BaseRegistryPath, RegistryHive.LocalMachine, writable: true))
                    {
                        if (key == null)
                        {
                            _log.Warn($"Could not open base state key.");
                            return;
                        }

                        _log.Info($"Enumerating state store sub-keys.");
                        string[] subKeys = key.GetSubKeyNames();
                        _log.Info($"Found {subKeys.Length} sub-keys.");
                        foreach (var subKey in subKeys)
                        {
                            try
                            {
                                _log.Info($"Clearing state for sub-key {subKey:PIIR}.");
                                // A subkey name that is not a valid SID throws here. That is
                                // caught per entry, so the rest of the subkeys are still cleared.
                                var sid = new System.Security.Principal.SecurityIdentifier(subKey);
                                AppShortcutsModuleState state = ReadState(sid);
                                if (state != null)
                                {
                                    _log.Info($"Successfully read the state.");
                                    state.Clear();
                                    // The state is cleared and then written, and WriteState
                                    // deletes the value for empty state. A subkey with no stored
                                    // value gives null from ReadState and is only logged.
                                    WriteState(sid, state);
                                    _log.Info($"Successfully cleared the state.");
                                }
                                else
                                {
                                    _log.Warn($"Could not read the state.");
                                }
                            }
                            catch (System.Exception ex)
                            {
                                _log.Warn($"Error clearing the state: {ex:full}");
                                errors.Add(ex);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    _log.Warn($"Could not enumerate app shortcuts states: {ex:full}");
                    errors.Add(ex);
                }

                // The loop goes on past failures and throws them all at the end as one
                // AggregateException. Subkeys that succeeded stay cleared.
                if (errors.Count > 0)
                {
                    throw new System.AggregateException(errors);
                }
            }
        }
    }
}
