using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraRo.AudioLink.Tests;

public sealed class StartTests
{
    [Fact]
    public void MainWindowOpensAndSavesItsSettings()
    {
        using var settings = new TempSettings();
        using var host = new FormHost();
        Assert.True(host.Ui(() => host.Form.Visible));
        Assert.Equal(new[] { "Microfone USB", "tone" }, host.Ui(() => host.Control<ComboBox>("_audioDevices").Items.Cast<string>().ToArray()));
        var saved = JsonDocument.Parse(File.ReadAllText(settings.FilePath)).RootElement;
        Assert.Equal(32, saved.GetProperty("ClientId").GetString()!.Length);
    }
}
