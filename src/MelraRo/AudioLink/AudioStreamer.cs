/*
 * Captures 48 kHz 16-bit stereo PCM from a waveIn device through NAudio and cuts it into
 * LinkProtocol.PcmPayloadBytes slices. Each slice is stamped with the capture time of its first
 * sample and fanned out over UDP to every registered session. Each session owns a socket, a
 * bounded queue and two background loops: one drains the queue to the session's audio port, the
 * other answers time-sync requests that arrive on the same socket. The capture callback is the
 * only writer to the queues. It dates packets from a running sample clock, which is read from
 * Stopwatch once per start so the timestamps stay evenly spaced. Counters and levels are reported
 * through events that fire on the capture thread and on pool threads.
 */
using NAudio.Wave;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace MelraRo.AudioLink;

internal sealed class AudioStreamer : IDisposable
{
    /// <summary>
    /// One frame is a left and a right 16-bit sample, matching the WaveFormat set in StartCapture.
    /// </summary>
    private const int BytesPerFrame = 4;
    private const int SampleRate = 48000;
    private const int SendQueueCapacity = 256;
    private readonly object _targetsGate = new();
    private readonly Dictionary<string, TargetState> _targets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds captured bytes until a full payload is ready, and is guarded by locking on itself. Its
    /// 32768 bytes are 8192 frames, about 170 ms at 48 kHz.
    /// </summary>
    private readonly byte[] _pending = new byte[32768];
    private WaveInEvent? _capture;
    private int _captureDeviceNumber = -1;
    private int _pendingCount;
    /// <summary>
    /// Stopwatch time in ns of the sample at _pending[0].
    /// </summary>
    private long _pendingFirstSampleNs;
    private bool _captureClockInitialized;
    /// <summary>
    /// Predicted time of the next callback's first sample. It advances by exact frame durations
    /// instead of re-reading the clock, so uneven callback delivery does not reach the packet
    /// timestamps.
    /// </summary>
    private long _nextCaptureSampleNs;
    /// <summary>
    /// These counters are updated with Interlocked from the capture and pool threads, and reset by
    /// StartCapture.
    /// </summary>
    private long _syncRequests;
    private long _packetsSent;
    private long _sendQueueDrops;
    private long _sendFailures;

    public event Action<float>? LevelChanged;
    public event Action<long>? PacketsSentChanged;
    public event Action<long>? SyncRequestsChanged;
    public event Action<long, long>? SendHealthChanged;
    public event Action<bool, string?>? CaptureStateChanged;
    public bool IsCapturing => _capture != null;
    public int TargetCount { get { lock (_targetsGate) return _targets.Count; } }

    /// <summary>
    /// Returns names in device-number order, so an index into this list is the number StartCapture
    /// expects.
    /// </summary>
    public static IReadOnlyList<string> Devices()
    {
        var devices = new List<string>();
        for (int i = 0; i < WaveIn.DeviceCount; i++) devices.Add(WaveIn.GetCapabilities(i).ProductName);
        return devices;
    }

    /// <summary>
    /// Asking for the device already running does nothing. Otherwise the old capture is stopped,
    /// the counters and sample clock are reset, and a capture with four 10 ms buffers starts. If
    /// StartRecording throws, the handlers are detached and the state cleared before rethrowing, so
    /// IsCapturing is false.
    /// </summary>
    public void StartCapture(int deviceNumber)
    {
        if (_capture != null && _captureDeviceNumber == deviceNumber) return;
        StopCapture();
        _pendingCount = 0;
        _captureClockInitialized = false;
        _nextCaptureSampleNs = 0;
        _syncRequests = 0;
        _packetsSent = 0;
        _sendQueueDrops = 0;
        _sendFailures = 0;
        var capture = new WaveInEvent
        {
            DeviceNumber = deviceNumber,
            WaveFormat = new WaveFormat(SampleRate, 16, 2),
            BufferMilliseconds = 10,
            NumberOfBuffers = 4
        };
        capture.DataAvailable += CaptureOnDataAvailable;
        capture.RecordingStopped += CaptureOnRecordingStopped;
        _capture = capture;
        _captureDeviceNumber = deviceNumber;
        try
        {
            capture.StartRecording();
            CaptureStateChanged?.Invoke(true, null);
        }
        catch
        {
            capture.DataAvailable -= CaptureOnDataAvailable;
            capture.RecordingStopped -= CaptureOnRecordingStopped;
            capture.Dispose();
            _capture = null;
            _captureDeviceNumber = -1;
            throw;
        }
    }

    /// <summary>
    /// Session ids are compared case-insensitively. A replaced target is disposed outside the lock,
    /// which cancels its loops and closes its socket. The new target gets a fresh socket and a
    /// sequence that starts again at 0.
    /// </summary>
    public void AddOrUpdateSession(LinkSession session)
    {
        TargetState? previous = null;
        var target = new TargetState(session);
        lock (_targetsGate)
        {
            if (_targets.TryGetValue(session.SessionId, out previous))
            {
                _targets.Remove(session.SessionId);
            }
            _targets[session.SessionId] = target;
        }
        previous?.Dispose();
        // Passing the token means a target disposed before its loop is scheduled never runs that
        // loop.
        target.SendTask = Task.Run(() => SendLoopAsync(target), target.Cancellation.Token);
        target.ReceiveTask = Task.Run(() => ReceiveControlLoopAsync(target), target.Cancellation.Token);
    }

    public void RemoveSession(string sessionId)
    {
        TargetState? target = null;
        lock (_targetsGate)
        {
            if (_targets.TryGetValue(sessionId, out target))
            {
                _targets.Remove(sessionId);
            }
        }
        target?.Dispose();
    }

    /// <summary>
    /// Copies under the lock so the capture callback can iterate while sessions are added or
    /// removed on other threads.
    /// </summary>
    private TargetState[] SnapshotTargets()
    {
        lock (_targetsGate) return _targets.Values.ToArray();
    }

    /// <summary>
    /// Reached only when the device stops on its own, because StopCapture detaches this handler
    /// first. Only the current capture clears the state, so a late event from a replaced capture
    /// leaves the new one alone, but the stopped notice is raised either way.
    /// </summary>
    private void CaptureOnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        var exception = e.Exception;
        if (ReferenceEquals(sender, _capture))
        {
            _capture = null;
            _captureDeviceNumber = -1;
        }
        CaptureStateChanged?.Invoke(false, exception?.Message ?? "A captura de áudio foi interrompida.");
    }

    private void CaptureOnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        var now = NowNs();
        var frames = e.BytesRecorded / BytesPerFrame;
        // The callback fires after its buffer has filled, so its first sample is dated back by the
        // buffer's length: 1920 bytes are 480 frames, about 10 ms before now.
        var callbackStart = now - FramesToNs(frames);
        lock (_pending)
        {
            // Only the first callback after a start reads the clock. Later callbacks continue from
            // the previous end, so timestamps stay contiguous even when callbacks arrive late or
            // bunched.
            var sampleTime = _captureClockInitialized ? _nextCaptureSampleNs : callbackStart;
            _captureClockInitialized = true;
            _nextCaptureSampleNs = sampleTime + FramesToNs(frames);
            if (_pendingCount == 0) _pendingFirstSampleNs = sampleTime;
            // When a callback does not fit, the leftover partial payload is dropped and
            // accumulation restarts at this callback, so the timestamp still matches the first
            // buffered byte.
            if (_pendingCount + e.BytesRecorded > _pending.Length)
            {
                _pendingCount = 0;
                _pendingFirstSampleNs = sampleTime;
            }
            Buffer.BlockCopy(e.Buffer, 0, _pending, _pendingCount, e.BytesRecorded);
            _pendingCount += e.BytesRecorded;
            // Each full payload goes to every target. The time then advances by the payload's
            // duration, and the remaining bytes shift to the front of the buffer.
            while (_pendingCount >= LinkProtocol.PcmPayloadBytes)
            {
                foreach (var target in SnapshotTargets())
                {
                    // Increment returns the new value, so subtracting one gives each target the
                    // sequence 0, 1, 2 and so on.
                    var sequence = Interlocked.Increment(ref target.Sequence) - 1;
                    var packet = LinkProtocol.BuildAudio(target.Session.Token, sequence, _pendingFirstSampleNs, _pending.AsSpan(0, LinkProtocol.PcmPayloadBytes));
                    // TryWrite fails when the queue holds SendQueueCapacity packets, or when the
                    // target was disposed after the snapshot. Both cases are counted as drops, and
                    // the capture thread never waits.
                    if (!target.Queue.Writer.TryWrite(packet))
                    {
                        Interlocked.Increment(ref _sendQueueDrops);
                        SendHealthChanged?.Invoke(Interlocked.Read(ref _sendQueueDrops), Interlocked.Read(ref _sendFailures));
                    }
                }
                _pendingFirstSampleNs += FramesToNs(LinkProtocol.PcmPayloadBytes / BytesPerFrame);
                _pendingCount -= LinkProtocol.PcmPayloadBytes;
                if (_pendingCount > 0) Buffer.BlockCopy(_pending, LinkProtocol.PcmPayloadBytes, _pending, 0, _pendingCount);
            }
        }
        // The level covers the whole callback buffer, whether or not a packet was cut, and is
        // raised outside the lock.
        LevelChanged?.Invoke(Peak16(e.Buffer.AsSpan(0, e.BytesRecorded)));
    }

    /// <summary>
    /// Sends queued packets in order until the target is disposed. A socket error on one packet is
    /// counted and the loop goes on. _packetsSent counts across all targets, so with two sessions
    /// it grows twice per payload.
    /// </summary>
    private async Task SendLoopAsync(TargetState target)
    {
        try
        {
            await foreach (var packet in target.Queue.Reader.ReadAllAsync(target.Cancellation.Token))
            {
                try
                {
                    await target.Udp.SendAsync(packet, packet.Length, target.Endpoint);
                    PacketsSentChanged?.Invoke(Interlocked.Increment(ref _packetsSent));
                }
                catch (SocketException)
                {
                    Interlocked.Increment(ref _sendFailures);
                    SendHealthChanged?.Invoke(Interlocked.Read(ref _sendQueueDrops), Interlocked.Read(ref _sendFailures));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Answers sync requests with the request's own send time plus this PC's receive and reply
    /// times, all in Stopwatch ns.
    /// </summary>
    private async Task ReceiveControlLoopAsync(TargetState target)
    {
        try
        {
            while (!target.Cancellation.IsCancellationRequested)
            {
                UdpReceiveResult result;
                // A send that found the receiver's port closed makes Windows fail the next receive
                // with a reset; the socket stays usable, so the loop goes on.
                try { result = await target.Udp.ReceiveAsync(target.Cancellation.Token); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                // Read before parsing, so parse time falls between the receive and reply stamps.
                var pcReceiveNs = NowNs();
                // A request must parse with this session's token and come from the exact address
                // and port audio is sent to; anything else is ignored.
                if (LinkProtocol.TryParseSyncRequest(result.Buffer, target.Session.Token, out var clientSendNs) &&
                    Equals(result.RemoteEndPoint.Address, target.Endpoint.Address) &&
                    result.RemoteEndPoint.Port == target.Endpoint.Port)
                {
                    var pcSendNs = NowNs();
                    var response = LinkProtocol.BuildSyncResponse(target.Session.Token, clientSendNs, pcReceiveNs, pcSendNs);
                    await target.Udp.SendAsync(response, response.Length, result.RemoteEndPoint);
                    SyncRequestsChanged?.Invoke(Interlocked.Increment(ref _syncRequests));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) when (target.Cancellation.IsCancellationRequested) { }
    }

    /// <summary>
    /// Handlers are detached before StopRecording, so a deliberate stop reports exactly once, with
    /// a null message, and the level meter drops to 0. With no capture running it still clears the
    /// buffer and raises both events.
    /// </summary>
    public void StopCapture()
    {
        var capture = _capture;
        _capture = null;
        _captureDeviceNumber = -1;
        if (capture != null)
        {
            capture.DataAvailable -= CaptureOnDataAvailable;
            capture.RecordingStopped -= CaptureOnRecordingStopped;
            try { capture.StopRecording(); } catch { }
            capture.Dispose();
        }
        lock (_pending) { _pendingCount = 0; _captureClockInitialized = false; }
        LevelChanged?.Invoke(0);
        CaptureStateChanged?.Invoke(false, null);
    }

    /// <summary>
    /// The dictionary is emptied under the lock, and the targets are disposed outside it.
    /// </summary>
    public void Stop()
    {
        StopCapture();
        TargetState[] targets;
        lock (_targetsGate)
        {
            targets = _targets.Values.ToArray();
            _targets.Clear();
        }
        foreach (var target in targets) target.Dispose();
    }

    private sealed class TargetState : IDisposable
    {
        /// <summary>
        /// A field rather than a property so Interlocked can update it by reference.
        /// </summary>
        public long Sequence;
        public TargetState(LinkSession session)
        {
            Session = session;
            Endpoint = new IPEndPoint(session.Address, session.AudioPort);
            // Port 0 picks an ephemeral local port. One socket both sends audio and receives sync
            // requests, so replies leave from the same port the audio does.
            Udp = new UdpClient(0);
            Udp.Client.SendBufferSize = 1024 * 1024;
            Udp.Client.ReceiveBufferSize = 1024 * 1024;
            Cancellation = new CancellationTokenSource();
            // In Wait mode a full channel makes TryWrite return false instead of dropping old
            // packets, which leaves the capture callback free to count the newest one as lost.
            Queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(SendQueueCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true
            });
        }

        public LinkSession Session { get; }
        public IPEndPoint Endpoint { get; }
        public UdpClient Udp { get; }
        public CancellationTokenSource Cancellation { get; }
        public Channel<byte[]> Queue { get; }
        public Task? SendTask { get; set; }
        public Task? ReceiveTask { get; set; }

        /// <summary>
        /// Completing the writer makes later TryWrite calls fail, cancelling ends the loops'
        /// awaits, and disposing the socket ends pending I/O. Each step is wrapped on its own so
        /// one failure does not skip the rest. The loop tasks are not awaited.
        /// </summary>
        public void Dispose()
        {
            try { Queue.Writer.TryComplete(); } catch { }
            try { Cancellation.Cancel(); } catch { }
            try { Udp.Dispose(); } catch { }
            try { Cancellation.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Stopwatch ticks are converted to ns through a double. ControlLink reuses this clock for its
    /// heartbeat.
    /// </summary>
    internal static long NowNs() => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1e9 / System.Diagnostics.Stopwatch.Frequency));
    /// <summary>
    /// Truncates toward zero; 48000 frames give 1,000,000,000 ns.
    /// </summary>
    private static long FramesToNs(int frames) => (long)(frames * (1_000_000_000.0 / SampleRate));
    /// <summary>
    /// Returns the largest magnitude over the little-endian 16-bit samples of both channels, scaled
    /// to 0..1, and ignores an odd trailing byte. short.MinValue is mapped to 32768 because
    /// Math.Abs would throw on it, so a full-scale negative sample reads exactly 1.
    /// </summary>
    private static float Peak16(ReadOnlySpan<byte> pcm)
    {
        int peak = 0;
        for (int p = 0; p + 1 < pcm.Length; p += 2)
        {
            var sample = (short)(pcm[p] | (pcm[p + 1] << 8));
            var magnitude = sample == short.MinValue ? 32768 : Math.Abs(sample);
            if (magnitude > peak) peak = magnitude;
        }
        return Math.Min(1f, peak / 32768f);
    }
    public void Dispose() => Stop();
}
