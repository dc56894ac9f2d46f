using System.Windows;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Interaction logic for ServiceApplication.xaml
    /// </summary>
    public partial class ServiceApplication : Application
    {
        /// <summary>
        /// Loads the XAML, which declares no resources or startup window.
        /// </summary>
        public ServiceApplication()
        {
            this.InitializeComponent();
        }

    }

}
