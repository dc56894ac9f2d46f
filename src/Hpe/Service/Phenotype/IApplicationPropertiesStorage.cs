using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Phenotype
{
    /// <summary>Keeps the application properties (encrypted) in the data store.</summary>
    public interface IApplicationPropertiesStorage
    {
        /// <summary>Creates the storage.</summary>
        public interface IFactory
        {
            /// <summary>A storage whose encryption errors go to <paramref name="recorderLogger"/>.</summary>
            IApplicationPropertiesStorage Create(IRecorderLogger recorderLogger);
        }

        /// <summary>The stored properties; empty ones when none are stored or they can't be read.</summary>
        Task<ApplicationProperties> LoadAsync();

        /// <summary>Stores <paramref name="applicationProperties"/>.</summary>
        Task SaveAsync(ApplicationProperties applicationProperties);
    }
}
