using System.Collections.Generic;
using Google.Play.Games.WpfUtils.ViewModels;
using Xunit;

namespace Google.Hpe.Service.Tests.WpfUtils;

public sealed class BindableBaseTests
{
    private sealed class ViewModel : BindableBase
    {
        private string _name = "";

        public string Name
        {
            get => _name;
            set => Changed = SetProperty(ref _name, value);
        }

        public bool Changed { get; private set; }
    }

    [Fact]
    public void SetPropertyNotifiesAndReportsOnlyAChange()
    {
        var viewModel = new ViewModel();
        var notified = new List<string?>();
        viewModel.PropertyChanged += (_, e) => notified.Add(e.PropertyName);

        viewModel.Name = "a";
        Assert.True(viewModel.Changed);
        viewModel.Name = "a";
        Assert.False(viewModel.Changed);

        Assert.Equal(new[] { nameof(ViewModel.Name) }, notified);
        Assert.Equal("a", viewModel.Name);
    }
}
