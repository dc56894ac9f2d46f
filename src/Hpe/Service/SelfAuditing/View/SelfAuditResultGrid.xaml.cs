/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Google.Hpe.Service.SelfAuditing.View;

public partial class SelfAuditResultGrid : UserControl
{
    public SelfAuditResultGrid()
    {
        InitializeComponent();
    }
}
