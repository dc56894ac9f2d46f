/*
 * Builds a game monitor for one log file, using the given corruption-error regexes and delayer.
 */
using Google.Hpe.Utils.Timing;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Google.Hpe.Service.AppSession.Utils;

public interface IGameMonitorFactory
{
    IGameMonitor CreateGameMonitor(string logFile, List<Regex> gameCorruptionErrors, IDelayer delayer);
}
