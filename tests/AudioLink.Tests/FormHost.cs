using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using AudioLinkReceiver;

namespace MelraRo.AudioLink.Tests;

/// <summary>
/// Points AppSettings and the capture stand-in at a temporary folder: settings.json and two inputs,
/// "Microfone USB" and "tone".
/// </summary>
internal sealed class TempSettings : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "audiolink-" + Guid.NewGuid().ToString("N"));

    /// <summary>"tone" is the chosen input; with auto, the program starts in automatic mode.</summary>
    public TempSettings(bool auto = false)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "in"));
        File.WriteAllBytes(Input("tone"), Tone(440));
        File.WriteAllBytes(Input("Microfone USB"), Tone(220));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Environment.SetEnvironmentVariable("AUDIOLINK_INPUTS", Path.Combine(Folder, "in"));
        Write($"{{\"AudioDeviceName\":\"tone\",\"AutoConnectAndSend\":{(auto ? "true" : "false")}}}");
    }

    public string FilePath => Path.Combine(Folder, "MelraRo", "AudioLink3", "settings.json");

    public string Input(string name) => Path.Combine(Folder, "in", name + ".pcm");

    public void Write(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, json);
    }

    /// <summary>A stand-in app with its output file in this folder.</summary>
    public Receiver NewApp(string deviceId = "phone-1", int controlPort = 0, int audioPort = 0) =>
        new("Pixel de Teste", "Receptor", deviceId, controlPort, audioPort, Path.Combine(Folder, deviceId + ".pcm"));

    /// <summary>One second of 48 kHz 16-bit stereo sine.</summary>
    public static byte[] Tone(double hz)
    {
        var pcm = new byte[48000 * 4];
        for (var i = 0; i < pcm.Length; i += 2)
        {
            var sample = (short)(Math.Sin(2 * Math.PI * hz * (i / 4) / 48000) * 12000);
            pcm[i] = (byte)sample;
            pcm[i + 1] = (byte)(sample >> 8);
        }
        return pcm;
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

internal static class Wait
{
    /// <summary>
    /// Mono closes its netlink socket when the last NetworkAddressChanged handler goes, then closes
    /// that descriptor once more, which can hit a file or socket opened meanwhile. A handler kept
    /// for the whole run spares the tests' many DeviceDiscovery lifetimes from that.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepNetworkChangeSubscribed() => NetworkChange.NetworkAddressChanged += (_, _) => { };

    public static void Until(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(50);
        }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
}

/// <summary>
/// Runs a real MainForm on a UI thread with its message loop, as Program.Main does, and drives its
/// controls there. All forms share one UI thread, since Mono posts async continuations to the first
/// thread that ran a message loop.
/// </summary>
internal sealed class FormHost : IDisposable
{
    private static readonly Control Invoker = StartUiThread();
    public MainForm Form { get; private set; } = null!;

    private static Control StartUiThread()
    {
        Control? invoker = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            invoker = new Control();
            invoker.CreateControl();
            ready.Set();
            Application.Run(new ApplicationContext());
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return invoker!;
    }

    public FormHost()
    {
        using var shown = new ManualResetEventSlim();
        Invoker.Invoke(new Action(() =>
        {
            Form = new MainForm();
            Form.Shown += (_, _) => shown.Set();
            Form.Show();
        }));
        if (!shown.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("MainForm did not open.");
    }

    public T Ui<T>(Func<T> read) => (T)Form.Invoke(read);

    public void Ui(Action action) => Form.Invoke(action);

    public T Control<T>(string field) => Wait.Field<T>(Form, field);

    public void WaitFor(Func<bool> condition, int seconds = 15) => Wait.Until(() => Ui(condition), seconds);

    /// <summary>The state column of the row for a device name, or "" when there is no such row.</summary>
    public string Status(string device) => Ui(() => Control<ListView>("_clientsView").Items.Cast<ListViewItem>()
        .Where(item => item.Text == device).Select(item => item.SubItems[2].Text).FirstOrDefault() ?? "");

    /// <summary>Clicks without waiting, since a click may open a modal dialog.</summary>
    public void Click(Button button) => Form.BeginInvoke(new Action(button.PerformClick));

    /// <summary>Waits for an open form whose type has this name.</summary>
    public Form Opened(string typeName)
    {
        Form? found = null;
        WaitFor(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName)) is not null);
        return found!;
    }

    /// <summary>Reads the text of the message box that opens next, then closes it.</summary>
    public string MessageText()
    {
        var box = Opened("MessageBoxForm");
        var text = Wait.Field<string>(box, "msgbox_text");
        Ui(box.Close);
        WaitFor(() => box.IsDisposed || !box.Visible);
        return text;
    }

    public void Dispose()
    {
        if (!Form.IsDisposed) Ui(Form.Close);
        Wait.Until(() => Form.IsDisposed);
    }
}
