/*
 * Builds a plain-text self-audit report. The first line names the tool and the quoted package, and
 * the second holds the game's overall tier message. Then each view entry adds a tab-indented test
 * name, with its tier and result status indented one tab deeper.
 */
using Google.Hpe.Service.SelfAuditing.ViewModel;
using System.Text;

namespace Google.Hpe.Service.SelfAuditing
{
    internal static class ResultWriter
    {
        // Use this constant if needed for tracking/synchronizing the output between Guest and CfR versions
        private const string ToolTitle = "Game Readiness Testing";
        private const string ReportTitlePrefix = "Results of " + ToolTitle + " for";
        private const string TestNameKey = "Test name";
        private const string QualityTierKey = "PC Compatibility";
        private const string ResultStatusKey = "Result";

        public static string WriteResult(string packageName,
            System.Collections.ObjectModel.ObservableCollection<SelfAuditViewEntry> viewEntries,
            QualityTierPair gameQualityTierPair)
        {
            StringBuilder builder = new StringBuilder();
            // For package "a.b" this line reads: Results of Game Readiness Testing for "a.b".
            builder.AppendLine($"{ReportTitlePrefix} \"{packageName}\"");
            builder.AppendLine($"{gameQualityTierPair.QualityTierMessage}");
            // An empty collection still yields the two header lines; entries follow the
            // collection's enumeration order.
            foreach (SelfAuditViewEntry entry in viewEntries)
            {
                builder.AppendLine("\t" + TestNameKey + ": " + entry.Name);
                builder.AppendLine("\t\t" + QualityTierKey + ": " + entry.CertificationQualityTier);
                builder.AppendLine($"\t\t{ResultStatusKey}: {entry.ResultStatus}");
            }
            return builder.ToString();
        }
    }
}
