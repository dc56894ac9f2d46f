/*
 * A window that shows build information text, titled with the application name, which closes when
 * OK is clicked.
 */
using Google.Play.Games.Service.BattlestarEnvironment.API;
using System.Windows;

namespace Google.Hpe.Service.PartnerTracking {

    public partial class BuildInfo : Window {

        public BuildInfo(IBattlestarEnvironment battlestarEnvironment) {
            InitializeComponent();
            this.Title = battlestarEnvironment.ApplicationName;
        }

        public void Show(string buildInfoText) {
            // The text is set before base.Show so the window never appears empty.
            InfoTextBox.Text = buildInfoText;
            base.Show();
        }

        private void OnOkClicked(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
