/*
 * Value types describing the environment plan for the emulator process: each variable to set
 * carries a value and whether it may replace a system value, alongside the names to remove.
 */
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using System.Collections.Generic;

namespace Google.Hpe.Service.KiwiEmulator
{
    internal struct ConfiguredEnvironmentVariable
    {
        public string Value { get; init; }
        public bool OverwritesSystemValue { get; init; }
    }

    internal struct EnvironmentVariableInfo
    {
        public Dictionary<string, ConfiguredEnvironmentVariable> ToSet { get; init; }
        public HashSet<string> ToRemove { get; init; }
    }
}
