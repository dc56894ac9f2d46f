using System.Threading.Tasks;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Storage for the persisted state of the instances module.
    /// </summary>
    public interface IInstancesModuleStorage
    {
        /// <summary>
        /// Loads the persisted state.
        /// </summary>
        PersistedInstancesModuleState Load();

        /// <summary>
        /// Saves the given state.
        /// </summary>
        Task SaveAsync(PersistedInstancesModuleState state);

        /// <summary>
        /// Factory to create an instance of IInstancesModuleStorage.
        /// </summary>
        public interface IFactory
        {
            /// <summary>
            /// Each storage instance gets the recorder logger it is given, so metrics from loading
            /// and saving go to that logger.
            /// </summary>
            IInstancesModuleStorage Create(IRecorderLogger recorderLogger);
        }
    }
}
