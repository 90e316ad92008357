// Stand-in for the phone app, which cannot be had here: it answers the PC's discovery, serves the
// control protocol, receives the audio into a file and asks the PC for clock sync each second.
// Written from the PC program's side of the protocol; a plain peer that lets the program run.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AudioLinkReceiver;

public sealed class Receiver : IDisposable
{
    private const int DiscoveryPort = 48230;
    private const int Protocol = 3;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ALN3");
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly string _name, _appName, _deviceId;
    private readonly UdpClient _discovery = new();
    private readonly UdpClient _audio;
    private readonly TcpListener _control;
    private readonly FileStream _output;
    private Session? _session;

    /// <summary>Port 0 for either port lets the system choose it; the chosen one is advertised.</summary>
    public Receiver(string name, string appName, string deviceId, int controlPort, int audioPort, string outputPath)
    {
        (_name, _appName, _deviceId) = (name, appName, deviceId);
        // Address reuse lets two stand-in apps on one host both hear the PC's broadcasts.
        _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        _audio = new UdpClient(audioPort);
        _control = new TcpListener(IPAddress.Any, controlPort);
        // A restarted app takes its control port back at once.
        _control.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _control.Start();
        _output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        _ = Task.Run(DiscoveryLoopAsync);
        _ = Task.Run(AcceptLoopAsync);
        _ = Task.Run(AudioLoopAsync);
        _ = Task.Run(SyncLoopAsync);
        Log($"ouvindo: descoberta {DiscoveryPort}, controle {ControlPort}, áudio {AudioPort}, saída {outputPath}");
    }

    public int ControlPort => ((IPEndPoint)_control.LocalEndpoint).Port;
    public int AudioPort => ((IPEndPoint)_audio.Client.LocalEndPoint).Port;
    public long Packets { get; private set; }
    public long Gaps { get; private set; }
    public long SyncAnswers { get; private set; }
    public int Goodbyes { get; private set; }
    public bool? CaptureRunning { get; private set; }

    public static void Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string Option(string key, string fallback) => options.TryGetValue(key, out var value) ? value : fallback;
        using var receiver = new Receiver(Option("name", "Celular"), Option("app", "Receptor"), Option("id", Guid.NewGuid().ToString("N")),
            int.Parse(Option("control", "48231")), int.Parse(Option("audio", "48232")), Option("output", "receiver.pcm"));
        Thread.Sleep(Timeout.Infinite);
    }

    private void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{_name}] {message}");

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static long NowNs() => (long)(Stopwatch.GetTimestamp() * (1e9 / Stopwatch.Frequency));

    private async Task DiscoveryLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var request = await _discovery.ReceiveAsync();
                using var document = JsonDocument.Parse(request.Buffer);
                var root = document.RootElement;
                if (Text(root, "kind") != "discover") continue;
                var reply = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    kind = "here", protocol = Protocol, nonce = Text(root, "nonce"), deviceId = _deviceId, name = _name,
                    appName = _appName, controlPort = ControlPort, audioPort = AudioPort
                });
                await _discovery.SendAsync(reply, reply.Length, request.RemoteEndPoint);
            }
            catch (JsonException) { }
            catch (Exception) when (!_cts.IsCancellationRequested) { }
            catch (Exception) { return; }
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var tcp = await _control.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(tcp));
            }
            catch (Exception) { return; }
        }
    }

    /// <summary>
    /// One control connection. A hello from another client id while a session is held gets busy.
    /// </summary>
    private async Task ServeAsync(TcpClient tcp)
    {
        Session? mine = null;
        var stream = tcp.GetStream();
        void Send(object message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }
        try
        {
            using var reader = new StreamReader(stream, new UTF8Encoding(false));
            string? line;
            while ((line = await reader.ReadLineAsync()) is not null)
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                switch (Text(root, "kind"))
                {
                    case "hello":
                        var clientId = Text(root, "clientId") ?? "";
                        Session? previous;
                        lock (_gate)
                        {
                            previous = _session;
                            if (previous is null || previous.ClientId == clientId) _session = mine = new Session(clientId, tcp);
                        }
                        if (mine is null)
                        {
                            Log($"ocupado: recusado {Text(root, "clientName")}");
                            Send(new { kind = "busy", message = "Em uso por outro PC." });
                            return;
                        }
                        previous?.Tcp.Close();
                        Send(new
                        {
                            kind = "welcome", protocol = Protocol, sessionId = mine.Id, token = Convert.ToBase64String(mine.Token),
                            deviceId = _deviceId, name = _name, appName = _appName, audioPort = AudioPort
                        });
                        Log($"sessão {mine.Id} para {Text(root, "clientName")}");
                        break;
                    case "ping":
                        Send(new { kind = "pong", sentNs = root.GetProperty("sentNs").GetInt64() });
                        break;
                    case "capture":
                        CaptureRunning = root.GetProperty("running").GetBoolean();
                        Log($"captura: {(CaptureRunning == true ? "ativa" : "parada")} {Text(root, "error")}");
                        break;
                    case "bye":
                        Goodbyes++;
                        Log("bye");
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException or InvalidOperationException) { }
        finally
        {
            lock (_gate)
                if (mine is not null && _session == mine) _session = null;
            tcp.Close();
            if (mine is not null) Log($"sessão {mine.Id} encerrada: {Packets} pacotes, {Gaps} lacunas");
        }
    }

    /// <summary>
    /// Audio packets (type 1) of the current session go to the output file; sync answers (type 3)
    /// are logged with their round trip.
    /// </summary>
    private async Task AudioLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try { result = await _audio.ReceiveAsync(); }
            catch (Exception) when (!_cts.IsCancellationRequested) { continue; }
            catch (Exception) { return; }
            var packet = result.Buffer;
            Session? session;
            lock (_gate) session = _session;
            if (session is null || packet.Length < 37 || !packet.Take(4).SequenceEqual(Magic) ||
                !packet.Skip(5).Take(32).SequenceEqual(session.Token)) continue;
            if (packet[4] == 1 && packet.Length >= 55 && 55 + BitConverter.ToUInt16(packet, 53) == packet.Length)
            {
                var sequence = BitConverter.ToInt64(packet, 37);
                if (sequence != session.NextSequence)
                {
                    Gaps++;
                    Log($"lacuna: esperado {session.NextSequence}, recebido {sequence}");
                }
                session.NextSequence = sequence + 1;
                session.Sender = result.RemoteEndPoint;
                lock (_output) _output.Write(packet, 55, packet.Length - 55);
                Packets++;
            }
            else if (packet[4] == 3 && packet.Length == 61)
            {
                var roundTrip = NowNs() - BitConverter.ToInt64(packet, 37) - (BitConverter.ToInt64(packet, 53) - BitConverter.ToInt64(packet, 45));
                SyncAnswers++;
                Log($"sync: ida e volta {roundTrip / 1e6:0.000} ms");
            }
        }
    }

    /// <summary>
    /// Each second: a 45-byte sync request from the audio socket to the PC's sending endpoint.
    /// </summary>
    private async Task SyncLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(1000, _cts.Token); }
            catch (OperationCanceledException) { return; }
            Session? session;
            lock (_gate) session = _session;
            lock (_output) _output.Flush();
            if (session?.Sender is null) continue;
            var request = new byte[45];
            Magic.CopyTo(request, 0);
            request[4] = 2;
            session.Token.CopyTo(request, 5);
            BitConverter.GetBytes(NowNs()).CopyTo(request, 37);
            try { await _audio.SendAsync(request, request.Length, session.Sender); }
            catch (Exception) when (!_cts.IsCancellationRequested) { }
            Log($"{Packets} pacotes, {Gaps} lacunas");
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _discovery.Close();
        _audio.Close();
        _control.Stop();
        lock (_gate) _session?.Tcp.Close();
        lock (_output) _output.Dispose();
    }

    private sealed class Session(string clientId, TcpClient tcp)
    {
        public string ClientId { get; } = clientId;
        public TcpClient Tcp { get; } = tcp;
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public byte[] Token { get; } = NewToken();
        public long NextSequence { get; set; }
        public IPEndPoint? Sender { get; set; }

        private static byte[] NewToken()
        {
            var token = new byte[32];
            using var random = System.Security.Cryptography.RandomNumberGenerator.Create();
            random.GetBytes(token);
            return token;
        }
    }
}
