using Google.Play.Games.Observables;
using Google.Play.Games.WpfUtils.ViewModels;
using System.Threading.Tasks;
using System.Windows;

namespace Google.Hpe.Service.SelfAuditing.ViewModel
{
    /// <summary>
    /// Interface for developer self audit execution view.
    /// </summary>
    internal interface ISelfAuditExecutionViewDelegate
    {
        /// <summary>
        /// Executes the actual tests asynchronously.
        /// </summary>
        Task ExecuteTestsAsync();

        /// <summary>
        /// Called when the test context changes and should be updated in the database appropriately.
        /// </summary>
        void TestContextChanged();

        /// <summary>
        /// Gets the command that exports the test results.
        /// </summary>
        RelayCommand ExportResultsCommand { get; }
    }

    /// <summary>
    /// Interface for developer self audit result view.
    /// </summary>
    internal interface ISelfAuditResultViewDelegate
    {
        /// <summary>
        /// Called when the audit selection changes in the parent view controller.
        /// </summary>
        void TestSelectionChanged();
    }
}
