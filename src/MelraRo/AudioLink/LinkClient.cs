/*
 * Dials an app over TCP, runs the hello/welcome exchange and turns the welcome into a LinkSession.
 * The session carries the token, device identity and ports that the audio sender needs. The
 * receive and heartbeat loops start only after ConnectAsync succeeds. After that, Send may be
 * called from any thread, and every failure path ends in Lose. A ControlLink serves a single
 * connection, because its lost flag and cancellation source are never reset.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MelraRo.AudioLink;

/// <summary>
/// ControlPort is the port that was dialled; AudioPort comes from the welcome or from the protocol
/// default.
/// </summary>
internal sealed record LinkSession(string SessionId, byte[] Token, string DeviceId, string DeviceName, string AppName, IPAddress Address, int ControlPort, int AudioPort);
/// <summary>
/// Busy is true only for a busy reply, and Session is set only on success.
/// </summary>
internal sealed record LinkConnectResult(bool Success, bool Busy, string Message, LinkSession? Session);

/// <summary>
/// The TCP control link to one app: one UTF-8 JSON object per line. After the hello/welcome
/// handshake it pings every second, tells the app whether capture runs, and reports the link lost
/// once, whether the socket closes or fails, the app says bye, or nothing arrives for 5 s.
/// </summary>
internal sealed class ControlLink : IDisposable
{
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Serializes writes so heartbeat, capture and bye lines never interleave on the stream.
    /// </summary>
    private readonly object _sendGate = new();
    private readonly CancellationTokenSource _cts = new();
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private Task _receiveTask = Task.CompletedTask;
    private long _lastReceivedNs;
    /// <summary>
    /// 0 until Lose first runs, then 1.
    /// </summary>
    private int _lost;

    public event Action<double>? HeartbeatLatencyChanged;
    public event Action<string>? ConnectionLost;
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Throws TimeoutException when connecting, sending hello or reading the reply takes longer
    /// than 5 s. Malformed JSON, a non-numeric protocol or bad base64 also throw. A well-formed
    /// reply that is not an acceptable welcome is returned as a failed result.
    /// </summary>
    public async Task<LinkConnectResult> ConnectAsync(IPAddress address, int controlPort, string clientId, string clientName,
        string? expectedDeviceId, string appName)
    {
        var tcp = new TcpClient(address.AddressFamily) { NoDelay = true };
        _tcp = tcp;
        string? line;
        StreamReader reader;
        // No answer within 5 s closes the socket, which ends the pending connect or read.
        using (var timeout = new CancellationTokenSource(Silence))
        using (timeout.Token.Register(tcp.Close))
        {
            try
            {
                await tcp.ConnectAsync(address, controlPort);
                _stream = tcp.GetStream();
                reader = new StreamReader(_stream, new UTF8Encoding(false));
                // IsConnected is still false here, so a write failure closes the socket without
                // raising ConnectionLost.
                Send(new { kind = "hello", protocol = LinkProtocol.Version, clientId, clientName });
                line = await reader.ReadLineAsync();
            }
            catch (Exception) when (timeout.IsCancellationRequested)
            {
                throw new TimeoutException("O aplicativo não respondeu em 5 s.");
            }
        }
        if (line is null) return Refused("O aplicativo encerrou a conexão.");

        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        var kind = ReadString(root, "kind");
        var message = ReadString(root, "message");
        if (kind == "busy") return new LinkConnectResult(false, true, message ?? "Aplicativo em uso por outro PC.", null);
        if (kind != "welcome" || !root.TryGetProperty("protocol", out var protocol) || protocol.GetInt32() != LinkProtocol.Version)
            return Refused(message ?? "O aplicativo recusou a conexão.");

        var sessionId = ReadString(root, "sessionId");
        var deviceId = ReadString(root, "deviceId");
        // A missing token becomes an empty array, which the length check rejects.
        var token = Convert.FromBase64String(ReadString(root, "token") ?? "");
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(deviceId) || token.Length != 32)
            return Refused("O aplicativo enviou uma sessão inválida.");
        if (expectedDeviceId is not null && !string.Equals(deviceId, expectedDeviceId, StringComparison.Ordinal))
            return Refused("O aplicativo respondeu com outra identidade.");
        var audioPort = root.TryGetProperty("audioPort", out var port) ? port.GetInt32() : LinkProtocol.AudioPort;
        var session = new LinkSession(sessionId!, token, deviceId!, ReadString(root, "name") ?? address.ToString(),
            ReadString(root, "appName") ?? appName, address, controlPort, audioPort);

        // Seeding the receive time gives the app a full 5 s to send its first line before the
        // heartbeat gives up.
        _lastReceivedNs = AudioStreamer.NowNs();
        IsConnected = true;
        // The same reader goes to the loop, so any bytes it buffered past the welcome line are not
        // lost.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(reader));
        _ = Task.Run(HeartbeatLoopAsync);
        return new LinkConnectResult(true, false, "Conectado", session);
    }

    private static LinkConnectResult Refused(string message) => new(false, false, message, null);

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Before connecting nothing is written. After a loss the write fails and Lose returns early,
    /// so the call is dropped.
    /// </summary>
    public void SetCaptureState(bool running, string? error = null) => Send(new { kind = "capture", running, error });

    public async Task DisconnectAsync()
    {
        if (IsConnected)
        {
            Send(new { kind = "bye" });
            // Closing with the app's answer unread would reset the link and could lose the bye,
            // so the app gets a moment to close its side first. Its answer may already have
            // closed the socket.
            try { _tcp?.Client.Shutdown(SocketShutdown.Send); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
            // If the app's bye or close arrives within the wait, the receive loop reports that
            // through ConnectionLost and the Lose below does nothing.
            await Task.WhenAny(_receiveTask, Task.Delay(1000));
        }
        Lose("Desconectado por este PC.");
    }

    /// <summary>
    /// Anonymous-type property names go on the wire exactly as written. Write errors end the link
    /// instead of reaching the caller.
    /// </summary>
    private void Send(object message)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
        try
        {
            lock (_sendGate) _stream?.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            Lose(ex.Message);
        }
    }

    /// <summary>
    /// Every line refreshes the silence timer, even one of unknown kind. A JSON or read error lands
    /// in the catch and ends the link.
    /// </summary>
    private async Task ReceiveLoopAsync(StreamReader reader)
    {
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) is not null)
            {
                _lastReceivedNs = AudioStreamer.NowNs();
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                var kind = ReadString(root, "kind");
                if (kind == "bye")
                {
                    Lose("O aplicativo encerrou a sessão.");
                    return;
                }
                // The app echoes the ping's sentNs, so 2,500,000 ns elapsed reports a 2.5 ms round
                // trip.
                if (kind == "pong" && root.TryGetProperty("sentNs", out var sent))
                    HeartbeatLatencyChanged?.Invoke((AudioStreamer.NowNs() - sent.GetInt64()) / 1e6);
            }
            Lose("O aplicativo fechou a conexão.");
        }
        catch (Exception ex)
        {
            Lose(ex.Message);
        }
    }

    /// <summary>
    /// Silence is checked before each ping, so it is reported on the first tick after 5 s pass, up
    /// to about 6 s after the last line.
    /// </summary>
    private async Task HeartbeatLoopAsync()
    {
        try
        {
            while (IsConnected)
            {
                await Task.Delay(1000, _cts.Token);
                // TimeSpan ticks are 100 ns, so 5 s is 50,000,000 ticks, or 5,000,000,000 ns.
                if (AudioStreamer.NowNs() - _lastReceivedNs > Silence.Ticks * 100)
                {
                    Lose("Sem resposta do aplicativo há 5 s.");
                    return;
                }
                Send(new { kind = "ping", sentNs = AudioStreamer.NowNs() });
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Closes the link; the first call on a connected link raises ConnectionLost.
    /// </summary>
    private void Lose(string message)
    {
        if (Interlocked.Exchange(ref _lost, 1) != 0) return;
        var wasConnected = IsConnected;
        IsConnected = false;
        // Cancelling wakes the heartbeat's delay, and closing the socket ends the pending read,
        // whose own Lose call then returns early.
        _cts.Cancel();
        _tcp?.Close();
        if (wasConnected) ConnectionLost?.Invoke(message);
    }

    /// <summary>
    /// The token source is disposed only after Lose has cancelled it.
    /// </summary>
    public void Dispose()
    {
        Lose("Desconectado por este PC.");
        _cts.Dispose();
    }
}
