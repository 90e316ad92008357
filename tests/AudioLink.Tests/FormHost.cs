using System.Reflection;

namespace MelraRo.AudioLink.Tests;

/// <summary>
/// Points AppSettings and the capture stand-in at temporary folders: settings.json and two inputs.
/// </summary>
internal sealed class TempSettings : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "audiolink-" + Guid.NewGuid().ToString("N"));

    public TempSettings()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "in"));
        File.WriteAllBytes(Path.Combine(Folder, "in", "tone.pcm"), Tone(440));
        File.WriteAllBytes(Path.Combine(Folder, "in", "Microfone USB.pcm"), Tone(220));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Environment.SetEnvironmentVariable("AUDIOLINK_INPUTS", Path.Combine(Folder, "in"));
    }

    public string FilePath => Path.Combine(Folder, "MelraRo", "AudioLink3", "settings.json");

    /// <summary>One second of 48 kHz 16-bit stereo sine.</summary>
    public static byte[] Tone(double hz)
    {
        var pcm = new byte[48000 * 4];
        for (var i = 0; i < 48000; i++)
        {
            var sample = (short)(Math.Sin(2 * Math.PI * hz * i / 48000) * 12000);
            for (var c = 0; c < 2; c++) { pcm[i * 4 + c * 2] = (byte)sample; pcm[i * 4 + c * 2 + 1] = (byte)(sample >> 8); }
        }
        return pcm;
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>
/// Runs a real MainForm on its own UI thread, as Program.Main does, and reaches into its controls.
/// </summary>
internal sealed class FormHost : IDisposable
{
    private readonly Thread _thread;
    public MainForm Form { get; private set; } = null!;

    public FormHost()
    {
        using var shown = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            Form = new MainForm();
            Form.Shown += (_, _) => shown.Set();
            Application.Run(Form);
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        if (!shown.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("MainForm did not open.");
    }

    public T Ui<T>(Func<T> read) => (T)Form.Invoke(read);

    public void Ui(Action action) => Form.Invoke(action);

    public T Control<T>(string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form)!;

    /// <summary>Polls on the UI thread until the condition holds.</summary>
    public void WaitFor(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Ui(condition))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        if (!Form.IsDisposed) Ui(Form.Close);
        _thread.Join(TimeSpan.FromSeconds(15));
    }
}
