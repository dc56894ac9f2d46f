/*
 * A record holding the service's user serial numbers, the emulator's serial-to-ID map, system user
 * reusability and two status flags, with equality by collection contents rather than by collection
 * reference.
 */
using System.Collections.Generic;
using System.Linq;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AndroidUsers
{
    internal record CleanUpTaskState(
        ISet<long> UserSerialNumbersOnService,
        IDictionary<long, int> UserSerialNumbersAndIdsOnEmulator,
        SystemUserReusability SystemUserReusability,
        bool IsEmulatorRunning,
        bool IsUserCreationInProgress
    )
    {
        /// <summary>
        /// Null compares unequal.
        /// </summary>
        public virtual bool Equals(CleanUpTaskState other)
        {
            if (other is null)
            {
                return false;
            }

            // The set is compared ignoring order, and the map's entries are sorted by key before a
            // pairwise match, so {5:10, 3:11} equals {3:11, 5:10}.
            return UserSerialNumbersOnService.SetEquals(other.UserSerialNumbersOnService)
                && UserSerialNumbersAndIdsOnEmulator.OrderBy(x => x.Key)
                    .SequenceEqual(other.UserSerialNumbersAndIdsOnEmulator.OrderBy(x => x.Key))
                && SystemUserReusability.Equals(other.SystemUserReusability)
                && IsEmulatorRunning == other.IsEmulatorRunning
                && IsUserCreationInProgress == other.IsUserCreationInProgress;
        }

        /// <summary>
        /// Combines the five property values through a tuple hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (UserSerialNumbersOnService, UserSerialNumbersAndIdsOnEmulator, SystemUserReusability, IsEmulatorRunning, IsUserCreationInProgress).GetHashCode();
        }
    }
}
