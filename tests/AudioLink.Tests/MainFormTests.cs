/*
 * Drives MainForm through its controls on the UI thread and checks the results in its settings
 * file, its device list, its client rows and the app peers from settings.NewApp. Every test owns a
 * TempSettings, and the form is opened after it, so each FormHost loads and saves that test's
 * file. The assembly turns off test parallelization, so only one form, settings file and set of
 * peers exists at any time. Waits poll with Wait.Until or host.WaitFor rather than sleeping,
 * except where a test must show that something does not happen on its own.
 */
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraRo.AudioLink.Tests;

/// <summary>
/// The jobs that MainForm joins, driven through its controls, with stand-in apps as peers.
/// </summary>
public sealed class MainFormTests
{
    /// <summary>
    /// host.Status looks rows up by this name, so it must match the name the app from NewApp
    /// reports.
    /// </summary>
    private const string App = "Pixel de Teste";

    [Fact]
    public void MainWindowOpensAndSavesItsSettings()
    {
        using var settings = new TempSettings();
        using var host = new FormHost();
        Assert.True(host.Ui(() => host.Form.Visible));
        Assert.Contains("\"ClientId\"", File.ReadAllText(settings.FilePath));
    }

    [Fact]
    public void AudioInputChoiceIsRestoredUnlessItsNameIsListedTwice()
    {
        using var settings = new TempSettings();
        using (var host = new FormHost())
        {
            // The list shows the one input in the settings folder followed by the built-in "tone"
            // entry, and the first run has nothing selected.
            Assert.Equal(new[] { "Microfone USB", "tone" }, host.Ui(() => host.Control<ComboBox>("_audioDevices").Items.Cast<string>().ToArray()));
            host.Ui(() => host.Control<ComboBox>("_audioDevices").SelectedIndex = 0);
        }
        using (var host = new FormHost())
            Assert.Equal("Microfone USB", host.Ui(() => host.Control<ComboBox>("_audioDevices").SelectedItem));

        // The second input differs from the saved choice only in letter case, so the saved name no
        // longer picks out one device and nothing is selected (-1).
        File.WriteAllBytes(settings.Input("microfone usb"), TempSettings.Tone(880));
        using (var host = new FormHost())
            Assert.Equal(-1, host.Ui(() => host.Control<ComboBox>("_audioDevices").SelectedIndex));
    }

    [Fact]
    public void ChangedInputListStopsCaptureAndReloads()
    {
        using var settings = new TempSettings(auto: true);
        using var app = settings.NewApp();
        using var host = new FormHost();
        // The capture object is read only after packets arrive, so it is the one that is actually
        // running.
        Wait.Until(() => app.Packets > 0);
        var streamer = host.Control<AudioStreamer>("_streamer");
        var capture = Wait.Field<object>(streamer, "_capture");

        // Adding a third input changes the list from two entries to three, which triggers the
        // reload.
        File.WriteAllBytes(settings.Input("Linha"), TempSettings.Tone(660));
        host.WaitFor(() => host.Control<ComboBox>("_audioDevices").Items.Count == 3);
        // A different capture object shows that the old capture was stopped and a new one was
        // started.
        Assert.NotSame(capture, host.Ui(() => Wait.Field<object?>(streamer, "_capture")));
        Assert.Equal("tone", host.Ui(() => host.Control<ComboBox>("_audioDevices").SelectedItem));
    }

    [Fact]
    public void AutomaticModeConnectsFoundAppsAndReconnectsALostLink()
    {
        using var settings = new TempSettings();
        // This is not a using declaration because the peer is replaced partway through, and the
        // finally block disposes whichever one is current.
        var app = settings.NewApp();
        try
        {
            using var host = new FormHost();
            host.Ui(() => host.Control<CheckBox>("_auto").Checked = true);
            host.WaitFor(() => host.Status(App).StartsWith("Conectado •"));
            Assert.Contains("\"AutoConnectAndSend\": true", File.ReadAllText(settings.FilePath));

            // The ports are kept so the replacement peer listens where the form last connected,
            // which makes this a reconnection rather than a new discovery.
            var (control, audio) = (app.ControlPort, app.AudioPort);
            app.Dispose();
            // Both conditions are needed: the row must leave the connected state and capture must
            // stop once no target remains.
            host.WaitFor(() => !host.Status(App).StartsWith("Conectado") && !host.Control<AudioStreamer>("_streamer").IsCapturing);
            app = settings.NewApp(controlPort: control, audioPort: audio);
            host.WaitFor(() => host.Status(App).StartsWith("Conectado •") && app.Packets > 0);
        }
        finally { app.Dispose(); }
    }

    [Fact]
    public async Task AppBusyWithAnotherPcIsHeldBackUntilScanNow()
    {
        using var settings = new TempSettings(auto: true);
        using var app = settings.NewApp();
        var other = new ControlLink();
        // Another client claims the app's control link first, so the form finds it busy.
        Assert.True((await other.ConnectAsync(IPAddress.Loopback, app.ControlPort, "outro-pc", "Outro PC", null, "Receptor")).Success);
        using var host = new FormHost();
        host.WaitFor(() => host.Status(App).StartsWith("Ocupado"));

        await other.DisconnectAsync();
        other.Dispose();
        // Even after the other client leaves, the app stays held back for this whole wait, which
        // shows that the busy state is not retried automatically.
        Thread.Sleep(4000);
        Assert.StartsWith("Ocupado", host.Status(App));
        host.Click(host.Control<StudioButton>("_scan"));
        host.WaitFor(() => host.Status(App).StartsWith("Conectado"));
    }

    [Fact]
    public void ManualAddConnectsByAddressAndTakesTheAppsIdentity()
    {
        using var settings = new TempSettings();
        using var app = settings.NewApp();
        using var host = new FormHost();
        // With automatic mode off, the app is only detected and never connected.
        host.WaitFor(() => host.Status(App) == "Detectado");
        host.Click(host.Control<StudioButton>("_manual"));
        var dialog = host.Opened("ManualConnectDialog");
        host.Ui(() =>
        {
            Wait.Field<TextBox>(dialog, "_host").Text = "127.0.0.1";
            Wait.Field<NumericUpDown>(dialog, "_port").Value = app.ControlPort;
        });
        host.Click((Button)dialog.AcceptButton);

        host.WaitFor(() => host.Status(App).StartsWith("Conectado"));
        // A single row shows that the address entered by hand was matched to the discovered app
        // instead of being added as a second client.
        Assert.Equal(1, host.Ui(() => host.Control<ListView>("_clientsView").Items.Count));
    }

    [Fact]
    public void ManualAddExplainsAnEmptyFieldAndAnUnknownName()
    {
        using var settings = new TempSettings();
        using var host = new FormHost();
        host.Click(host.Control<StudioButton>("_manual"));
        var dialog = host.Opened("ManualConnectDialog");
        var connect = (Button)dialog.AcceptButton;

        // Accepting with the host field empty shows this message.
        host.Click(connect);
        Assert.Equal("Informe o IP ou link do aparelho.", host.MessageText());
        // Names under the reserved .invalid domain never resolve, so the lookup is sure to fail.
        host.Ui(() => Wait.Field<TextBox>(dialog, "_host").Text = "celular-inexistente.invalid");
        host.Click(connect);
        Assert.Equal("Não foi possível localizar esse endereço.", host.MessageText());
        // After either error the dialog stays open for another try, and it is closed by hand so
        // the host can shut down.
        Assert.True(host.Ui(() => dialog.Visible));
        host.Ui(dialog.Close);
    }

    [Fact]
    public void DisconnectAllTurnsAutoOffStopsStreamingAndSaysGoodbye()
    {
        using var settings = new TempSettings(auto: true);
        using var app = settings.NewApp();
        using var host = new FormHost();
        Wait.Until(() => app.Packets > 0);
        host.Click(host.Control<StudioButton>("_disconnectAll"));
        // Exactly one goodbye is expected for the one connected app.
        Wait.Until(() => app.Goodbyes == 1);
        Assert.False(host.Ui(() => host.Control<CheckBox>("_auto").Checked));
        Assert.False(host.Ui(() => host.Control<AudioStreamer>("_streamer").IsCapturing));
        Assert.Equal(0, host.Ui(() => host.Control<AudioStreamer>("_streamer").TargetCount));
    }

    [Fact]
    public void ClosingTheWindowSaysGoodbyeToEveryApp()
    {
        using var settings = new TempSettings(auto: true);
        using var app = settings.NewApp();
        // There is no using here because the disposal is the action under test, since it closes
        // the window.
        var host = new FormHost();
        host.WaitFor(() => host.Status(App).StartsWith("Conectado"));
        host.Dispose();
        Wait.Until(() => app.Goodbyes == 1);
    }
}
