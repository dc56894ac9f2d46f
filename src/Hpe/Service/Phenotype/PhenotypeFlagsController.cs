using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Google.Hpe.Service.Phenotype
{
    /// <summary>
    /// The experiment flags of this machine. The flag server of the product is not part of this program: a fetch
    /// gives the flags its stand-in serves (<see cref="ServedFlagsPath"/>, stubs/FlagServer) over each flag's
    /// default value (zero, false, empty; every feature message set), overridden by the local overrides. Fetched
    /// flags wait until a refresh puts them in force, so a refresh happens only where its users can take it.
    /// </summary>
    public sealed class PhenotypeFlagsController : IPhenotypeFlagsController, IPhenotypeController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>The flag server's answer: the flags file shipped beside the program, in the overrides' form.</summary>
        internal static readonly string ServedFlagsPath = Path.Combine(AppContext.BaseDirectory, "flags.json");

        private readonly IPhenotypeFlagsOverrides _overrides;
        private readonly object _sync = new();
        private readonly List<BattlestarFlagsCheckout> _checkouts = new();
        private ExperimentFlagSnapshot.Types.Features _flags = CreateDefaults();
        private ExperimentFlagSnapshot.Types.Features _fetched;
        private ApplicationProperties _applicationProperties = new();

        /// <param name="overrides">The local overrides.</param>
        public PhenotypeFlagsController(IPhenotypeFlagsOverrides overrides)
        {
            _overrides = Require.NotNull(overrides);
            _fetched = _flags;
        }

        /// <inheritdoc />
        public event EventHandler? OnFlagsRefreshed;

        /// <inheritdoc />
        public ExperimentFlagSnapshot.Types.Features Flags
        {
            get
            {
                lock (_sync)
                {
                    return _flags;
                }
            }
        }

        /// <summary>Empty: only the flag server gives one (the client's local state carries it, never null).</summary>
        public string? ServerTriggerToken => "";

        /// <summary>Null: only the flag server names experiments.</summary>
        public string? ExperimentToken => null;

        /// <inheritdoc />
        public PhenotypeDetails.Types.FlagsCheckoutDetails GetFlagsCheckoutDetails()
        {
            Fetch();
            lock (_sync)
            {
                return PhenotypeDetails.Types.FlagsCheckoutDetails.Of(
                    !_fetched.Equals(_flags) || _checkouts.Any(c => !_fetched.Equals(c.Snapshot.Features)));
            }
        }

        /// <inheritdoc />
        public void Refresh() => FetchAndRefresh();

        /// <summary>Fetches the flags and puts them in force; false when the fetch failed.</summary>
        internal bool FetchAndRefresh()
        {
            var fetchSucceeded = Fetch();
            RefreshFromFetched();
            return fetchSucceeded;
        }

        /// <summary>The application properties set last; flag requests carry them.</summary>
        public ApplicationProperties ApplicationProperties
        {
            get
            {
                lock (_sync)
                {
                    return _applicationProperties.Clone();
                }
            }
        }

        /// <inheritdoc />
        public void UpdateApplicationProperties(GraphicsApiType graphicsApiType, HypervisorType hypervisorType,
            MachineTier machineTier)
        {
            lock (_sync)
            {
                _applicationProperties = new ApplicationProperties
                {
                    GraphicsApiType = graphicsApiType,
                    HypervisorType = hypervisorType,
                    MachineTier = machineTier,
                };
            }
            _log.Info($"application properties: {graphicsApiType}, {hypervisorType}, {machineTier}.");
        }

        /// <inheritdoc />
        public BattlestarFlagsCheckout CheckOutFlagsSnapshot(IPhenotypeModule.SnapshotUseSite useSite)
        {
            lock (_sync)
            {
                var checkout = new BattlestarFlagsCheckout(
                    new ExperimentFlagSnapshot { Features = _flags.Clone() },
                    c =>
                    {
                        lock (_sync)
                        {
                            _checkouts.Remove(c);
                        }
                        _log.Info($"flags snapshot checked in by {useSite}.");
                    });
                _checkouts.Add(checkout);
                _log.Info($"flags snapshot checked out by {useSite}.");
                return checkout;
            }
        }

        /// <summary>Reads the flags as a fetch gives them; on a failure the last fetched ones stay.</summary>
        private bool Fetch()
        {
            ExperimentFlagSnapshot.Types.Features fetched;
            try
            {
                fetched = CreateDefaults();
                fetched.MergeFrom(new PhenotypeFlagsOverridesReader().Read(ServedFlagsPath));
                if (_overrides.Read() is { } overrides)
                {
                    fetched.MergeFrom(overrides);
                }
            }
            catch (Exception e)
            {
                _log.Warn($"could not read the served flags or the overrides, the last fetched flags stay: {e}");
                return false;
            }
            lock (_sync)
            {
                _fetched = fetched;
            }
            return true;
        }

        private void RefreshFromFetched()
        {
            lock (_sync)
            {
                if (_fetched.Equals(_flags))
                {
                    return;
                }
                _flags = _fetched;
            }
            _log.Info($"flags refreshed.");
            OnFlagsRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Each flag's default value: the message's own, with every (nested) message field set.</summary>
        private static ExperimentFlagSnapshot.Types.Features CreateDefaults()
        {
            var features = new ExperimentFlagSnapshot.Types.Features();
            SetMessageFields(features);
            return features;
        }

        private static void SetMessageFields(IMessage message)
        {
            foreach (var field in message.Descriptor.Fields.InFieldNumberOrder())
            {
                if (field.FieldType == FieldType.Message && !field.IsRepeated && !field.IsMap
                    && field.MessageType.File.Package != "google.protobuf")
                {
                    var value = (IMessage)Activator.CreateInstance(field.MessageType.ClrType)!;
                    SetMessageFields(value);
                    field.Accessor.SetValue(message, value);
                }
            }
        }
    }
}
