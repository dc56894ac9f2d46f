using System;
using System.Diagnostics;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A Windows job object that the service's child processes are put in, so they are killed
    /// when the job is closed, including when the service itself dies.
    /// </summary>
    public interface IJobObject : IDisposable
    {
        /// <summary>
        /// Puts a started process in this job (and in the jobs above it).
        /// </summary>
        void AddProcess(Process process);

        /// <summary>
        /// Creates a job nested in this one: disposing the child kills only its own processes,
        /// while closing this job kills the child's processes as well.
        /// </summary>
        IJobObject CreateChildObject();
    }
}
