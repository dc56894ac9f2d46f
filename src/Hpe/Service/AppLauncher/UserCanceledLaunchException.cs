/*
 * Parameterless exception with no message; callers recognize it only by its type.
 */
using System;
using Google.Hpe.Service.AndroidUsers;

namespace Google.Hpe.Service.AppLauncher
{
    internal class UserCanceledLaunchException: Exception
    {
        public UserCanceledLaunchException() { }
    }
}
