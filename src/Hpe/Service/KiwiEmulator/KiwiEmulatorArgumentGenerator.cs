/*
 * Builds the command-line string that starts the emulator from an IKiwiEmulatorConfiguration.
 * Callers first register named variables through the chainable SetVariable overloads; these are
 * stored in one dictionary that later replaces "{name}" placeholders, both in file paths and in
 * the finished string. Generate adds the shared arguments, then the session arguments and any
 * extra flags, and then substitutes the variables. GenerateSnapshotShapeArgs uses only the shared
 * arguments and adds snapshot version and channel flags read from the "versionCode" and
 * "releaseChannel" variables. Every argument is written through the AddOptionalArg overloads,
 * which drop values that are missing or empty.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator
{
    public sealed class KiwiEmulatorArgumentGenerator
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Matches a placeholder such as "{diskDir}": braces around one or more word characters,
        /// with the name captured in the group "word".
        /// </summary>
        private static readonly Regex _variablePattern = new(@"\{(?<word>\w+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Variable name to raw value. Names use the default ordinal comparer, and a stored value
        /// may itself contain placeholders, which the expansion methods resolve.
        /// </summary>
        private readonly Dictionary<string, string> _variableDict = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the name is already set, so each variable
        /// can be set only once per generator. Returning this lets calls be chained.
        /// </summary>
        public KiwiEmulatorArgumentGenerator SetVariable(string name, string value)
        {
            _variableDict.Add(name, value);
            return this;
        }

        public KiwiEmulatorArgumentGenerator SetVariable(string name, bool value)
        {
            // Stored lower-case, so true becomes "true" rather than "True".
            _variableDict.Add(name, value.ToString().ToLower());
            return this;
        }

        public KiwiEmulatorArgumentGenerator SetVariable(string name, int value)
        {
            _variableDict.Add(name, value.ToString());
            return this;
        }

        public KiwiEmulatorArgumentGenerator SetVariable(string name, uint value)
        {
            _variableDict.Add(name, value.ToString());
            return this;
        }

        public KiwiEmulatorArgumentGenerator SetVariable(string name, long value)
        {
            _variableDict.Add(name, value.ToString());
            return this;
        }

        /// <summary>
        /// Finds all matches once, on the input string, and then replaces each known placeholder.
        /// Unknown names are left in place. Text brought in by an expansion is replaced only if the
        /// same placeholder also appeared in the input. For example, with a="x{b}" and b="y", "{a}"
        /// gives "x{b}", but "{a}{b}" gives "xyy".
        /// </summary>
        public string GetExpandedValue(string value)
        {
            MatchCollection matches = _variablePattern.Matches(value);

            if (matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    string variable = match.Groups["word"].Value;

                    if (_variableDict.TryGetValue(variable, out string expansion))
                    {
                        // Replace rewrites every occurrence, so a placeholder repeated in the
                        // input is fully handled on its first match, and its later matches change
                        // nothing.
                        value = value.Replace(match.Value, expansion);
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Returns null for an unset name. Otherwise it returns the stored value with its own
        /// placeholders expanded by GetExpandedValue.
        /// </summary>
        public string GetExpandedVariable(string name)
        {
            if (!_variableDict.TryGetValue(name, out var expression))
            {
                return null;
            }
            return GetExpandedValue(expression);
        }

        /// <summary>
        /// Writes the arguments shared by both Generate and GenerateSnapshotShapeArgs, in a fixed
        /// order: the base args, the subcommand, the hardware and log options, the windows, the
        /// disks, the graphics, the IME port, and last the guest parameters.
        /// </summary>
        private void AddInvariantArgs(
            IKiwiEmulatorConfiguration configuration,
            bool show,
            ArgumentStringBuilder argList)
        {
            if (!string.IsNullOrEmpty(configuration.EmulatorBaseArgs))
            {
                argList.Append(configuration.EmulatorBaseArgs);
            }

            argList.Append(configuration.EmulatorSubcommand);

            AddOptionalArg(argList, "bios", configuration.Bios);
            AddOptionalArg(argList, "cpus", configuration.CpuCount);
            AddOptionalArg(argList, "mem", configuration.RamMb);
            AddOptionalArg(argList, "init-mem", configuration.InitialRamMb);
            AddOptionalArg(argList, "flex-mem-chunk-size", configuration.RamChunkSizeMb);
            AddOptionalArg(argList, "log-file", configuration.LogFile);
            AddOptionalArg(argList, "kernel-log-file", configuration.KernelLogFile);
            AddOptionalArg(argList, "logs-directory", configuration.LogsDirectory);
            AddOptionalArg(argList, "serial", configuration.SerialSettings);
            AddOptionalArg(argList, "pstore", configuration.PStoreConfiguration);

            if (configuration.EnableMultiWindow)
            {
                // Writes one "--kiwi-mouse=nil" for each window, so a MaxNumberOfWindows of 3
                // gives three copies. Nothing is written when multi-window is off.
                for (int ii = 0; ii < configuration.MaxNumberOfWindows; ++ii)
                {
                    AddOptionalArg(argList, "kiwi-mouse", "nil");
                }
            }

            foreach (var block in configuration.BlockDevices.BlockDevices)
            {
                // ReadOnly is compared with true, so only an explicit true yields "--disk". False
                // or null yields "--rwdisk".
                var arg = block.Disk.ReadOnly == true ? "disk" : "rwdisk";
                AddOptionalArg(argList, arg, block.Disk);
            }

            if (configuration.GraphicsSetting != null)
            {
                // The graphics setting chooses both the flag name and its value through out
                // parameters. The host-composition flag is true only when CompositionMode is Host.
                configuration.GraphicsSetting.BuildGraphicsEmulatorArg(
                    show,
                    configuration.EnableMultiWindow,
                    configuration.MaxNumberOfWindows,
                    configuration.CompositionMode == IKiwiEmulatorConfiguration.GraphicsComposition.Host,
                    configuration.EnableD3DPresent,
                    out var displayArgName,
                    out var displayArgValue);

                AddOptionalArg(argList, displayArgName, displayArgValue);
            }

            AddOptionalArg(argList, "ime-port", configuration.EmulatorImePort);

            // Note: This needs to be the last invariant as it is the only arguement that can include a space
            AddOptionalArg(argList, "params", BuildGuestParameters(configuration));

        }

        /// <summary>
        /// Writes the arguments tied to one launch, such as the crash pipe, the restore path,
        /// shared-memory handles, tracing, the session GUID and the SPU options. Only Generate
        /// calls it.
        /// </summary>
        private void AddVariantArgs(
            IKiwiEmulatorConfiguration configuration,
            ArgumentStringBuilder argList)
        {
            AddOptionalArg(argList, "crash-pipe-name", configuration.CrashPipeName);
            AddOptionalArg(argList, "restore", configuration.RestorePath);

            if (configuration.ProcessInvariantsConfiguration is { } piFormat)
            {
                AddOptionalArg(argList, "process-invariants-handle", piFormat.SharedMemoryHandle.ToString());
                AddOptionalArg(argList, "process-invariants-size", piFormat.SharedMemorySize);
            }

            if (configuration.BsTraceConfiguration is { } bsTrace)
            {
                // Packs both trace fields into one comma-separated value, for example
                // "--bstrace=process-id=42,pipe-name=p".
                AddOptionalArg(argList, "bstrace",
                    $"process-id={bsTrace.BsTraceProcessId}," +
                    $"pipe-name={bsTrace.EmulatorToBsTracePipeName}");
            }

            AddOptionalArg(argList, "host-guid", configuration.SessionGuid);
            // BuildSpuSetting returns null when it has nothing to add, and the string overload
            // then skips the flag.
            AddOptionalArg(argList, "spu", BuildSpuSetting(configuration));
        }

        /// <summary>
        /// Order matters here. AdditionalFlags are appended before the variables are substituted,
        /// so placeholders inside them are expanded as well. Each "{key}" is replaced by
        /// GetExpandedVariable, which allows one more level of nesting than GetExpandedValue.
        /// </summary>
        internal string Generate(IKiwiEmulatorConfiguration configuration, bool show)
        {
            _log.Info($"generating emulator arguments.");

            var argList = new ArgumentStringBuilder();

            AddInvariantArgs(configuration, show, argList);
            AddVariantArgs(configuration, argList);

            string emulatorArgs = argList.ToString();

            if (!string.IsNullOrWhiteSpace(configuration.AdditionalFlags))
            {
                emulatorArgs += " " + configuration.AdditionalFlags;
            }

            foreach (KeyValuePair<string, string> entry in _variableDict)
            {
                emulatorArgs = emulatorArgs.Replace("{" + entry.Key + "}", GetExpandedVariable(entry.Key));
            }
            _log.Info($"Generated emulator arguments: {emulatorArgs}");
            return emulatorArgs;
        }

        /// <summary>
        /// Unlike Generate, this substitutes the variables before appending AdditionalFlags, so any
        /// placeholders in those flags stay as literal text in this string.
        /// </summary>
        internal string GenerateSnapshotShapeArgs(IKiwiEmulatorConfiguration configuration, bool show)
        {
            var argList = new ArgumentStringBuilder();

            AddInvariantArgs(configuration, show, argList);

            string emulatorArgs = argList.ToString();

            foreach (KeyValuePair<string, string> entry in _variableDict)
            {
                emulatorArgs = emulatorArgs.Replace("{" + entry.Key + "}", GetExpandedVariable(entry.Key));
            }

            if (!string.IsNullOrWhiteSpace(configuration.AdditionalFlags))
            {
                emulatorArgs += " " + configuration.AdditionalFlags;
            }

            // If either variable is unset, GetExpandedVariable returns null and the concatenation
            // leaves an empty value after "=".
            emulatorArgs += " --snap-product-version=" + GetExpandedVariable("versionCode");
            emulatorArgs += " --snap-product-channel=" + GetExpandedVariable("releaseChannel");

            return emulatorArgs;
        }

        /// <summary>
        /// A port of zero counts as unset. For example, a gatekeeper port of 9000, a keymaster port
        /// of 0 and no handle args give "gatekeeper_port=9000". With nothing set it returns null.
        /// </summary>
        private string BuildSpuSetting(IKiwiEmulatorConfiguration configuration)
        {
            var spuArgs = new List<string>();

            if (configuration.VsockGatekeeperPort != 0)
            {
                spuArgs.Add($"gatekeeper_port={configuration.VsockGatekeeperPort}");
            }

            if (configuration.VsockKeymasterPort != 0)
            {
                spuArgs.Add($"keymaster_port={configuration.VsockKeymasterPort}");
            }

            if (configuration.SecureEnvPipeHandleArgs != null)
            {
                spuArgs.Add(configuration.SecureEnvPipeHandleArgs);
            }

            return spuArgs.Count > 0 ? string.Join(",", spuArgs) : null;
        }

        /// <summary>
        /// Always yields two entries,
        /// "raw_service_pipe_handle=&lt;handle&gt;,enable_service_pipe=true".
        /// </summary>
        internal string SpuHandleSettings(IKiwiEmulatorConfiguration configuration)
        {
            var spuArgs = new List<string>();

            spuArgs.Add("raw_service_pipe_handle=" + configuration.SecureEnvPipeHandle.ToString());
            spuArgs.Add("enable_service_pipe=true");

            return string.Join(",", spuArgs);
        }

        /// <summary>
        /// Collects kernel and boot parameters joined by single spaces, which is why the result
        /// contains spaces. It returns null when none apply, and the "params" flag is then omitted.
        /// </summary>
        private string BuildGuestParameters(IKiwiEmulatorConfiguration configuration)
        {
            var gpArgs = new List<string>();

            if (!string.IsNullOrWhiteSpace(configuration.GuestParameters))
            {
                gpArgs.Add(configuration.GuestParameters);
            }

            // The locale is added only when both parts are present. For example, Language "en" and
            // Region "US" give "androidboot.locale=en-US".
            if (!string.IsNullOrWhiteSpace(configuration.Language) && !string.IsNullOrWhiteSpace(configuration.Region))
            {
                gpArgs.Add($"androidboot.locale={configuration.Language}-{configuration.Region}");
            }

            if (configuration.VsockGatekeeperPort != 0)
            {
                gpArgs.Add($"androidboot.vsock_gatekeeper_port={configuration.VsockGatekeeperPort}");
            }

            if (configuration.VsockKeymasterPort != 0)
            {
                gpArgs.Add($"androidboot.vsock_keymaster_port={configuration.VsockKeymasterPort}");
            }

            if (configuration.AudioHalBlockCount > 0)
            {
                gpArgs.Add($"androidboot.kiwi_out_period_count={configuration.AudioHalBlockCount}");
            }

            if (configuration.VirtioSoundMessageTimeoutMs > 0)
            {
                gpArgs.Add($"virtio_snd.msg_timeout_ms={configuration.VirtioSoundMessageTimeoutMs}");
            }

            if (configuration.EnableAngleTextureMetrics)
            {
                gpArgs.Add("androidboot.angle_log_texture_decompression_events=true");
            }

            if (configuration.ForcePtiDisabled)
            {
                gpArgs.Add("nopti");
            }

            if (configuration.EnableDetailedFaultLogging)
            {
                gpArgs.Add("kiwi_fault_logging=on");
            }

            // When GraphicsSetting is null, the lifted comparison null > 0 is false, so no sample
            // limit is added.
            if (configuration.GraphicsSetting?.MsaaSampleLimit > 0)
            {
                gpArgs.Add($"androidboot.msaa_sample_limit={configuration.GraphicsSetting?.MsaaSampleLimit}");
            }

            if (configuration.EnableLmkdLocalNeverKill)
            {
                var threshold = configuration.LmkdLocalNeverKillThreshold;
                gpArgs.Add($"androidboot.lmk.local_never_kill_threshold={threshold}");
            }

            if (configuration.PerfettoConfiguration != null)
            {
                gpArgs.Add($"androidboot.perfetto.config={configuration.PerfettoConfiguration}");
            }
            else
            {
                // A missing Perfetto configuration only logs a warning and leaves the parameter
                // out.
                _log.Warn($"Not setting perfetto config parameter");
            }

            if (configuration.FstabSuffix != null)
            {
                gpArgs.Add($"androidboot.fstab_suffix={configuration.FstabSuffix}");
            }

            if (configuration.DisableAdpf)
            {
                gpArgs.Add($"androidboot.kiwi.disable_adpf=true");
            }

            return gpArgs.Count > 0 ? string.Join(" ", gpArgs) : null;
        }

        /// <summary>
        /// A null value is skipped, but zero is still written, for example "--cpus=0".
        /// </summary>
        private void AddOptionalArg(
            ArgumentStringBuilder args,
            string name,
            int? value)
        {
            if (value.HasValue)
            {
                args.Append($"--{name}={value}");
            }
        }

        private void AddOptionalArg(
            ArgumentStringBuilder args,
            string name,
            string value)
        {
            // A null, empty or whitespace-only value produces no argument at all.
            if (!string.IsNullOrWhiteSpace(value))
            {
                args.Append("--" + name + "=" + value);
            }
        }

        /// <summary>
        /// Writes a bare flag with no value, for example "--name".
        /// </summary>
        private void AddOptionalArg(
            ArgumentStringBuilder args,
            string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                args.Append("--" + name);
            }
        }

        /// <summary>
        /// Writes one argument per serial setting, repeating the same flag name for each. A null
        /// list writes nothing.
        /// </summary>
        private void AddOptionalArg(
            ArgumentStringBuilder args,
            string name,
            List<SerialSetting> settings)
        {
            if (settings != null)
            {
                foreach (SerialSetting setting in settings)
                {
                    AddOptionalArg(args, name, SerialSettingArgBuilder(setting));
                }
            }
        }

        private void AddOptionalArg(
            ArgumentStringBuilder args,
            string name,
            PStoreConfiguration config)
        {
            if (config == null)
            {
                return;
            }
            // The path is expanded and then escaped, giving a value such as
            // "--pstore=path=<path>,size=<size>".
            var expandedPath = ArgumentUtils.EscapeIfNeeded(GetExpandedValue(config.Path));

            AddOptionalArg(args, name, $"path={expandedPath},size={config.Size}");
        }

        private void AddOptionalArg(
            ArgumentStringBuilder args,
            string name,
            EmulatorDiskSetting config
        )
        {
            // A disk setting with no path is skipped entirely.
            if (config?.Path == null)
            {
                return;
            }

            AddOptionalArg(args, name, EmulatorDiskArgBuilder(config));
        }

        private string SerialSettingArgBuilder(SerialSetting s)
        {
            var serialCommandBuilder = new StringBuilder();
            // This overwrites the setting's own Path with the expanded text, so the caller's
            // object keeps the expansion after this call. The path is then expanded once more
            // before it is escaped.
            s.Path = GetExpandedValue(s.Path);

            var expandedPath = ArgumentUtils.EscapeIfNeeded(GetExpandedValue(s.Path));
            serialCommandBuilder.Append($"hardware={s.Hardware},num={s.Num},type={s.Type},path={expandedPath}");

            // The earlycon and console parts are appended only when they are set, each introduced
            // by a comma.
            if (s.EarlyCon != null)
            {
                serialCommandBuilder.Append($",earlycon=" + s.EarlyCon);
            }

            if (s.Console != null)
            {
                serialCommandBuilder.Append($",console=" + s.Console);
            }

            return serialCommandBuilder.ToString();
        }

        /// <summary>
        /// The disk value starts with the expanded, escaped path, followed by comma-separated
        /// options. For example: "disk.img,sparse=false,io_concurrency=4,fd=12".
        /// </summary>
        private string EmulatorDiskArgBuilder(EmulatorDiskSetting s)
        {
            var escapedPath = ArgumentUtils.EscapeIfNeeded(GetExpandedValue(s.Path));
            var diskArgBuilder = new StringBuilder(escapedPath);
            diskArgBuilder.Append(",sparse=" + s.Sparse.ToString().ToLower());

            // An IoConcurrency that formats to an empty string, as a null nullable value does, is
            // left out.
            if (!string.IsNullOrEmpty(s.IoConcurrency.ToString()))
            {
                diskArgBuilder.Append($",io_concurrency={s.IoConcurrency}");
            }

            if (!string.IsNullOrEmpty(s.AsyncExecutor))
            {
                // The executor name is lower-cased before it is appended.
                diskArgBuilder.Append($",async_executor=" + s.AsyncExecutor.ToLower());
            }
            if (s.FileHandle.HasValue)
            {
                // The fd option is added only when a file handle is present.
                diskArgBuilder.Append($",fd={s.FileHandle}");
            }
            return diskArgBuilder.ToString();
        }
    }
}
