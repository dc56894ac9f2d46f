using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Hpe.Service.SelfAuditing
{
    /// <summary>
    /// Defines the interface that controls the self auditing module.
    /// </summary>
    public interface IDeveloperSelfAuditController
    {
        /// <summary>
        /// Lists all of the tests provided by the developer self audit tool.
        /// </summary>
        /// <returns>IEnumerable of test descriptions.</returns>
        public IEnumerable<TestDescription> ListTests();

        /// <summary>
        /// Runs the tests provided by the developer self audit tool.
        /// </summary>
        /// <param name="gamePackageName">The game package name.</param>
        /// <param name="testsToExecute">A set of the names of the tests to execute.</param>
        /// <returns>GameTestingOutcome containing the results of the tests.</returns>
        public Task<GameTestingOutcome> RunTestsAsync(string gamePackageName, HashSet<string> testsToExecute);

        /// <summary>
        /// Gets the quality tier for the specified game testing outcome.
        /// </summary>
        /// <param name="gameTestingOutcome">The game testing outcome whose tier will be obtained.</param>
        /// <returns>GameTestingOutcome that contains the quality tier and the status code for the game, if there is any.</returns>
        public QualityTierPair GetGameTier(GameTestingOutcome gameTestingOutcome);

        /// <summary>
        /// Retrieves the count of unique game combinations that the developer self audit controller is aware of.
        /// </summary>
        /// <returns>Int of the unique game combinations count.</returns>
        internal int UniqueGameCombinationsCount { get; }

        /// <summary>
        /// Clears all of the tracked game combinations.
        /// </summary>
        internal void ClearTrackedGameCombinations();
    }
}
