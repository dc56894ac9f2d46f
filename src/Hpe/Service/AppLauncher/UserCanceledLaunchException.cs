using System;
using Google.Hpe.Utils.Attribute;
using Google.Hpe.Utils.AsyncUtil;
using Google.Hpe.Utils.CheckerUtils;
using Google.Hpe.Service.AndroidUsers;

namespace Google.Hpe.Service.AppLauncher
{
    /// <summary>
    /// Thrown to signal that the user canceled a launch, as distinct from a launch failure.
    /// </summary>
    internal class UserCanceledLaunchException: Exception
    {
        public UserCanceledLaunchException() { }
    }
}
