using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MelraRo.AudioLink.Tests;

/// <summary>
/// Discovery, the control link and streaming, joined as MainForm joins them, with the stand-in app
/// as the peer; then the rules they rest on.
/// </summary>
public sealed class LinkTests
{
    [Fact]
    public void DiscoveryListsAnsweringAppsThenDropsSilentOnes()
    {
        using var settings = new TempSettings();
        var app = settings.NewApp("phone-d");
        using var discovery = new DeviceDiscovery("pc");
        IReadOnlyList<DiscoveredDevice> latest = [];
        discovery.DevicesChanged += devices => latest = devices;
        discovery.Start();
        Wait.Until(() => latest.Any(d => d.DeviceId == "phone-d" && d.AppName == "Receptor" && d.ControlPort == app.ControlPort && d.IsOnline));

        // Once the app stops answering, the device is expected to be shown offline first and then
        // dropped from the list, each within 8 seconds.
        app.Dispose();
        Wait.Until(() => !discovery.Snapshot().Single().IsOnline, 8);
        Wait.Until(() => latest.Count == 0, 8);
    }

    [Fact]
    public void DiscoveryDropsAReplyToANonceItDidNotSend()
    {
        using var discovery = new DeviceDiscovery("pc");
        discovery.Start();
        UdpClient? socket = null;
        // The private socket field is polled until it is set, so that its port can be read.
        Wait.Until(() => (socket = Wait.Field<UdpClient?>(discovery, "_udp")) is not null);
        var port = ((IPEndPoint)socket!.Client.LocalEndPoint).Port;
        using var fake = new UdpClient();
        // A well-formed reply whose nonce the discovery never sent; the 500 ms sleep gives it time
        // to be handled before the list is checked for emptiness.
        var reply = Encoding.UTF8.GetBytes("{\"kind\":\"here\",\"protocol\":3,\"nonce\":\"inventado\",\"deviceId\":\"x\",\"name\":\"x\",\"controlPort\":1,\"audioPort\":2}");
        fake.Send(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, port));
        Thread.Sleep(500);
        Assert.Empty(discovery.Snapshot());
    }

    [Fact]
    public async Task HeartbeatReportsTheRoundTrip()
    {
        using var settings = new TempSettings();
        using var app = settings.NewApp();
        using var link = new ControlLink();
        var latency = new TaskCompletionSource<double>();
        link.HeartbeatLatencyChanged += milliseconds => latency.TrySetResult(milliseconds);
        await link.ConnectAsync(IPAddress.Loopback, app.ControlPort, "pc", "PC", "phone-1", "Receptor");
        // WhenAny with a 5-second delay acts as a timeout: if the delay finishes first, Same
        // fails.
        Assert.Same(latency.Task, await Task.WhenAny(latency.Task, Task.Delay(5000)));
        Assert.InRange(await latency.Task, 0, 1000);
    }

    [Fact]
    public async Task StreamingSendsTheInputInOrderAndAnswersSync()
    {
        using var settings = new TempSettings();
        var app = settings.NewApp("phone-s");
        using var link = new ControlLink();
        var result = await link.ConnectAsync(IPAddress.Loopback, app.ControlPort, "pc", "PC", "phone-s", "Receptor");
        using var streamer = new AudioStreamer();
        long syncs = 0;
        streamer.SyncRequestsChanged += count => syncs = count;
        streamer.AddOrUpdateSession(result.Session!);
        // Input names are sorted ordinally, so "Microfone USB" comes before "tone" ('M' sorts
        // before 't') and this index is 1.
        streamer.StartCapture(AudioStreamer.Devices().ToList().IndexOf("tone"));
        link.SetCaptureState(streamer.IsCapturing);
        // All four conditions show that capture started, audio flowed and sync ran in both
        // directions.
        Wait.Until(() => syncs > 0 && app.SyncAnswers > 0 && app.CaptureRunning == true && app.Packets > 400);
        streamer.Stop();
        // The pause lets packets already in flight reach the app before it closes its output file.
        Thread.Sleep(200);
        app.Dispose();

        Assert.Equal(0, app.Gaps);
        var input = TempSettings.Tone(440);
        var output = File.ReadAllBytes(Path.Combine(settings.Folder, "phone-s.pcm"));
        // Each received packet adds exactly PcmPayloadBytes to the file, so the file length ties
        // the packet count to the payload size.
        Assert.Equal(app.Packets * LinkProtocol.PcmPayloadBytes, output.Length);
        // Output byte i must equal input byte i modulo the tone's length, so the stream started at
        // the file's start, followed the capture's looping and lost or repeated no payload.
        Assert.True(Enumerable.Range(0, output.Length).All(i => output[i] == input[i % input.Length]));
    }

    /// <summary>
    /// Connects once and disposes the link, keeping only the result, for checks where only the
    /// outcome of the handshake matters.
    /// </summary>
    private static async Task<LinkConnectResult> ConnectAsync(int port, string clientId, string? expectedDeviceId)
    {
        var link = new ControlLink();
        var result = await link.ConnectAsync(IPAddress.Loopback, port, clientId, "PC", expectedDeviceId, "Receptor");
        link.Dispose();
        return result;
    }

    /// <summary>A peer that reads the hello, answers with one line, or not at all, then stays silent.</summary>
    private static int Peer(string? answer)
    {
        // Port 0 lets the system choose; the chosen port is returned to the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // The hello line is read before any answer, as a real peer would.
            await new StreamReader(stream).ReadLineAsync();
            var bytes = Encoding.UTF8.GetBytes(answer + "\n");
            if (answer is not null) await stream.WriteAsync(bytes, 0, bytes.Length);
            // The connection stays open without further writes, so the client has to give up by
            // its own timeout.
            await Task.Delay(15000);
            listener.Stop();
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The welcome carries no audioPort or appName; the assertion below expects the session to take
    /// LinkProtocol.AudioPort and the app name passed to ConnectAsync.
    /// </summary>
    private const string Welcome = "{\"kind\":\"welcome\",\"protocol\":3,\"sessionId\":\"s\",\"deviceId\":\"d\",\"token\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\"}";

    [Fact]
    public async Task ConnectTellsBusyRefusedAnotherDeviceAndNoAnswerApart()
    {
        using var settings = new TempSettings();
        using var app = settings.NewApp();
        using var holder = new ControlLink();
        // holder takes the app's one session as client "outro-pc", so the following hellos meet a
        // held session.
        await holder.ConnectAsync(IPAddress.Loopback, app.ControlPort, "outro-pc", "Outro PC", null, "Receptor");

        // Another client id while the session is held gets busy from the app.
        var busy = await ConnectAsync(app.ControlPort, "pc", null);
        Assert.True(busy.Busy && !busy.Success);
        // The same client id is welcomed and replaces the session, but the app's device id is
        // "phone-1", not the expected "phone-2", so the result is neither success nor busy.
        var otherDevice = await ConnectAsync(app.ControlPort, "outro-pc", "phone-2");
        Assert.False(otherDevice.Success || otherDevice.Busy);
        // The peer's error message is expected to reach the result unchanged.
        var refused = await ConnectAsync(Peer("{\"kind\":\"error\",\"message\":\"Versão antiga\"}"), "pc", null);
        Assert.Equal((false, false, "Versão antiga"), (refused.Success, refused.Busy, refused.Message));
        var welcome = await ConnectAsync(Peer(Welcome), "pc", null);
        Assert.Equal(("d", LinkProtocol.AudioPort, "Receptor"), (welcome.Session!.DeviceId, welcome.Session.AudioPort, welcome.Session.AppName));
        // A peer that never answers must end in a TimeoutException rather than a result.
        await Assert.ThrowsAsync<TimeoutException>(() => ConnectAsync(Peer(null), "pc", null));
    }

    [Fact]
    public async Task LinkIsLostOnceWhenTheAppClosesOrFallsSilent()
    {
        using var settings = new TempSettings();
        var app = settings.NewApp();
        using var closed = new ControlLink();
        var lost = new List<string>();
        closed.ConnectionLost += lost.Add;
        await closed.ConnectAsync(IPAddress.Loopback, app.ControlPort, "pc", "PC", null, "Receptor");
        // Disposing the app closes its control connection.
        app.Dispose();
        Wait.Until(() => lost.Count == 1 && !closed.IsConnected);

        using var silent = new ControlLink();
        silent.ConnectionLost += lost.Add;
        await silent.ConnectAsync(IPAddress.Loopback, Peer(Welcome), "pc", "PC", null, "Receptor");
        // After 3 silent seconds the link must still be up, then it must report the loss within
        // the next 5, so silence is tolerated for at least 3 seconds and for less than 8.
        Thread.Sleep(3000);
        Assert.True(silent.IsConnected);
        Wait.Until(() => lost.Count == 2 && !silent.IsConnected, 5);
        // The extra wait checks that ConnectionLost fires once per link and not again.
        Thread.Sleep(1500);
        Assert.Equal(2, lost.Count);
    }

    /// <summary>
    /// A sync request is 45 bytes: magic, type at offset 4 and token at offsets 5 to 36; the
    /// timestamp from offset 37 is left unset here.
    /// </summary>
    private static byte[] SyncRequest(byte[] token)
    {
        var request = new byte[45];
        Encoding.ASCII.GetBytes("ALN3").CopyTo(request, 0);
        request[4] = LinkProtocol.SyncRequestType;
        token.CopyTo(request, 5);
        return request;
    }

    /// <summary>Whether a sync answer (61 bytes) or any packet arrives at the socket within 400 ms.</summary>
    private static bool Receives(UdpClient socket, bool syncAnswer)
    {
        // Polling Available keeps the 400 ms limit without blocking in Receive.
        var until = DateTime.UtcNow.AddMilliseconds(400);
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (DateTime.UtcNow < until)
        {
            if (socket.Available == 0) { Thread.Sleep(5); continue; }
            var packet = socket.Receive(ref from);
            // When syncAnswer is set, audio packets are skipped; only a 61-byte packet of the
            // response type counts.
            if (!syncAnswer || packet.Length == 61 && packet[4] == LinkProtocol.SyncResponseType) return true;
        }
        return false;
    }

    [Fact]
    public void StreamerAnswersOnlyItsSessionsSyncAndStopsARemovedSession()
    {
        using var settings = new TempSettings();
        using var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        byte[] tokenA = Enumerable.Repeat((byte)1, 32).ToArray(), tokenB = Enumerable.Repeat((byte)2, 32).ToArray();
        // Each session's audio port is the port of its own socket, so the streamer sends that
        // session's packets there.
        LinkSession Session(string id, byte[] token, UdpClient socket) =>
            new(id, token, id, id, "Receptor", IPAddress.Loopback, 1, ((IPEndPoint)socket.Client.LocalEndPoint).Port);
        using var streamer = new AudioStreamer();
        streamer.AddOrUpdateSession(Session("a", tokenA, a));
        streamer.AddOrUpdateSession(Session("b", tokenB, b));
        // Index 0 is "Microfone USB" in the sorted inputs.
        streamer.StartCapture(0);
        var sender = new IPEndPoint(IPAddress.Any, 0);
        // The first packet gives the streamer's sending endpoint, where the sync requests are
        // sent.
        a.Receive(ref sender);

        // A request is expected to be answered only when its token and the socket it comes from
        // both belong to the same session; the next two cases mix them.
        a.Send(SyncRequest(tokenA), 45, sender);
        Assert.True(Receives(a, syncAnswer: true));
        a.Send(SyncRequest(tokenB), 45, sender);
        Assert.False(Receives(a, syncAnswer: true));
        b.Send(SyncRequest(tokenA), 45, sender);
        Assert.False(Receives(b, syncAnswer: true));

        // After removal and a drain of packets already queued, a must receive nothing, while b
        // still receives.
        streamer.RemoveSession("a");
        Thread.Sleep(100);
        while (a.Available > 0) a.Receive(ref sender);
        Assert.False(Receives(a, syncAnswer: false));
        Assert.True(Receives(b, syncAnswer: false));
    }
}
