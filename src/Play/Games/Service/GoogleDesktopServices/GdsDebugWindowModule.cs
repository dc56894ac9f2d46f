using System.Windows;
using System.Windows.Controls;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GoogleDesktopServices.PcId;

namespace Google.Play.Games.Service.GoogleDesktopServices;

/// <summary>
/// Shows the PC id that Google Desktop Services gave this PC, or that there is none.
/// </summary>
public sealed class GdsDebugWindowModule : IGdsDebugWindowModule
{
    private readonly IGdsPcIdModule _gdsPcIdModule;

    public GdsDebugWindowModule(IGdsPcIdModule gdsPcIdModule)
    {
        _gdsPcIdModule = Require.NotNull(gdsPcIdModule);
    }

    public void Show()
    {
        var pcId = _gdsPcIdModule.ObservablePcIdState.TryGetCurrentState(out var state) ? state.PcId : "";
        new Window
        {
            Title = "Play Games Services Debug",
            Width = 500,
            SizeToContent = SizeToContent.Height,
            Content = new TextBox
            {
                Margin = new Thickness(10),
                IsReadOnly = true,
                Text = "PC id: " + (string.IsNullOrEmpty(pcId) ? "(none)" : pcId),
            },
        }.Show();
    }
}
