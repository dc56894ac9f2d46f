using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Keystore
{
    public partial class KeystoreModuleController
    {
        /// <summary>
        /// Loads the persisted backup state of the keys (an empty state when none is stored) and
        /// saves every later change of it for as long as the host is active.
        /// </summary>
        private void InitializeKeystoreState()
        {
            _keystoreStateObservable = new MutableProtoObservable<PersistentKeystoreModuleState>(
                _dataStore.Load<PersistentKeystoreModuleState>());
            _statePersister.Run(_keystoreStateObservable, _dataStore.SaveAsync, HostInvalidationToken);
        }
    }
}
