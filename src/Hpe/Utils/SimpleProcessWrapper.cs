using System.Diagnostics;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A <see cref="ProcessWrapper"/> that starts a process from a fixed
    /// <see cref="ProcessStartInfo"/>.
    /// </summary>
    public class SimpleProcessWrapper : ProcessWrapper
    {
        private readonly ProcessStartInfo _startInfo;

        public SimpleProcessWrapper(IJobObject jobObject, ProcessStartInfo startInfo)
            : base(jobObject)
        {
            _startInfo = Require.NotNull(startInfo);
        }

        public override void Start()
        {
            Start(new Process { StartInfo = _startInfo });
        }
    }
}
