// Stand-in for the capture device: NAudio's winmm capture (WaveIn, WaveInEvent) needs Windows and the
// unserved NAudio.WinForms package. Its devices are the *.pcm files (raw PCM in the format asked for)
// in the folder named by AUDIOLINK_INPUTS, sorted and named by file name. Capture reads the chosen
// file in real time, looping it, from a background thread. WaveFormat and the event arguments come
// from the real NAudio.Core.
using System.Diagnostics;

namespace NAudio.Wave;

public static class WaveIn
{
    public static int DeviceCount => Inputs().Length;

    public static WaveInCapabilities GetCapabilities(int devNumber) =>
        new(Path.GetFileNameWithoutExtension(Inputs()[devNumber]));

    internal static string[] Inputs()
    {
        var folder = Environment.GetEnvironmentVariable("AUDIOLINK_INPUTS");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return [];
        var files = Directory.GetFiles(folder, "*.pcm");
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }
}

public readonly struct WaveInCapabilities(string productName)
{
    public string ProductName { get; } = productName;
}

public sealed class WaveInEvent : IDisposable
{
    private Thread? _thread;
    private volatile bool _stopping;

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public int NumberOfBuffers { get; set; } = 2;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        var inputs = WaveIn.Inputs();
        if (DeviceNumber < 0 || DeviceNumber >= inputs.Length)
            throw new ArgumentOutOfRangeException(nameof(DeviceNumber), $"Entrada de áudio {DeviceNumber} não existe.");
        if (_thread != null) throw new InvalidOperationException("A captura já está em andamento.");
        _stopping = false;
        var path = inputs[DeviceNumber];
        _thread = new Thread(() => Capture(path)) { IsBackground = true, Name = "WaveInEvent" };
        _thread.Start();
    }

    private void Capture(string path)
    {
        Exception? error = null;
        try
        {
            using var file = File.OpenRead(path);
            var buffer = new byte[WaveFormat.ConvertLatencyToByteSize(BufferMilliseconds)];
            var clock = Stopwatch.StartNew();
            for (long tick = 1; !_stopping; tick++)
            {
                for (var count = 0; count < buffer.Length;)
                {
                    var read = file.Read(buffer, count, buffer.Length - count);
                    if (read == 0 && file.Position == 0) throw new EndOfStreamException($"{path} está vazio.");
                    if (read == 0) file.Position = 0;
                    count += read;
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                var wait = tick * BufferMilliseconds - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void StopRecording()
    {
        _stopping = true;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
    }

    public void Dispose() => StopRecording();
}
