/*
 * Finds devices on the local IPv4 network by broadcasting JSON discovery requests over UDP and
 * collecting the replies into a shared device table. Start launches a transport loop that binds a
 * fresh ephemeral-port socket, runs a receive loop and a scan loop on it until either one ends,
 * then pauses 1.2 seconds and rebinds. Each request carries a fresh nonce recorded with its send
 * time, and a reply is accepted only while its nonce is still pending, which is at most 10
 * seconds. Devices not refreshed for 10 seconds are pruned. _gate guards both dictionaries, and
 * events are raised outside the lock.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MelraRo.AudioLink;

internal sealed class DeviceDiscovery(string clientId) : IDisposable
{
    private readonly string _clientId = clientId;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by InstanceKey (device id plus control port), so one device id advertising two control
    /// ports gives two entries.
    /// </summary>
    private readonly Dictionary<string, DiscoveredDevice> _devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each nonce to its UTC send time; entries older than 10 seconds are dropped on every
    /// send and every prune.
    /// </summary>
    private readonly Dictionary<string, DateTime> _pendingNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// The socket of the current cycle, read by ScanNow, Probe and the network-change handler; it
    /// is null between cycles, when those calls do nothing.
    /// </summary>
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public event Action<IReadOnlyList<DiscoveredDevice>>? DevicesChanged;
    public event Action<DiscoveredDevice>? DeviceSeen;

    public void Start()
    {
        // A second Start while running does nothing; after Dispose clears _cts, Start can run
        // again.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        // Not awaited; the loop catches its own socket and cancellation exceptions.
        _ = RunTransportAsync(_cts.Token);
    }

    private void NetworkAddressChanged(object? sender, EventArgs e)
    {
        // Abort a blocked socket operation; the transport loop then rebinds the
        // new adapter and performs an immediate scan.
        _udp?.Dispose();
    }

    private async Task RunTransportAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // A per-cycle source linked to the main token, so ending one cycle stops both loops
            // without stopping the whole transport.
            using var cycle = CancellationTokenSource.CreateLinkedTokenSource(token);
            UdpClient? udp = null;
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                udp.EnableBroadcast = true;
                udp.Client.ReceiveBufferSize = 64 * 1024;
                udp.Client.SendBufferSize = 64 * 1024;
                // Port 0 lets the OS choose an ephemeral port, and replies are sent back to that
                // port.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                _udp = udp;
                var receive = ReceiveLoopAsync(udp, cycle.Token);
                var scan = ScanLoopAsync(udp, cycle.Token);
                // Whichever loop ends first ends the cycle, for example the receive loop after a
                // network change disposes the socket; cancelling and disposing then unblocks the
                // other loop before WhenAll.
                await Task.WhenAny(receive, scan);
                cycle.Cancel();
                udp.Dispose();
                await Task.WhenAll(receive, scan);
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }
            catch (NetworkInformationException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                cycle.Cancel();
                udp?.Dispose();
                // Clears the shared field only if it still points at this cycle's socket.
                if (ReferenceEquals(_udp, udp)) _udp = null;
            }

            if (token.IsCancellationRequested) break;
            try { await Task.Delay(1200, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void ScanNow()
    {
        var udp = _udp;
        // Uses no token; if the socket is disposed meanwhile, the send stops on
        // ObjectDisposedException.
        if (udp is not null) _ = SendDiscoveryAsync(udp, null, CancellationToken.None);
    }

    public void Probe(IPAddress address)
    {
        var udp = _udp;
        if (udp is not null) _ = SendDiscoveryAsync(udp, address, CancellationToken.None);
    }

    public IReadOnlyList<DiscoveredDevice> Snapshot()
    {
        // Online devices first, then by name ignoring case; the list is a copy, so callers can
        // enumerate it outside the lock.
        lock (_gate)
            return _devices.Values.OrderByDescending(x => x.IsOnline)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private async Task ScanLoopAsync(UdpClient udp, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await SendDiscoveryAsync(udp, null, token);
                Prune();
                await Task.Delay(1200, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task SendDiscoveryAsync(UdpClient udp, IPAddress? directAddress, CancellationToken token)
    {
        var nonce = Guid.NewGuid().ToString("N");
        lock (_gate)
        {
            _pendingNonces[nonce] = DateTime.UtcNow;
            var cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(10);
            foreach (var stale in _pendingNonces.Where(x => x.Value < cutoff).Select(x => x.Key).ToList())
                _pendingNonces.Remove(stale);
        }
        byte[] packet = LinkProtocol.BuildDiscoveryRequest(_clientId, nonce);
        // With no direct address the request goes to every subnet broadcast plus the limited
        // broadcast; otherwise it is unicast to that one address.
        var targets = directAddress is null ? BroadcastAddresses().ToArray() : [directAddress];
        foreach (var address in targets)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                await udp.SendAsync(packet, packet.Length, new IPEndPoint(address, LinkProtocol.DiscoveryPort));
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { break; }
        }
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var reply = await udp.ReceiveAsync(token);
                if (!LinkProtocol.TryParseDiscoveryResponse(reply.Buffer, reply.RemoteEndPoint.Address,
                        out var nonce, out var device) ||
                    device is null || string.IsNullOrWhiteSpace(nonce)) continue;

                lock (_gate)
                {
                    // Replies with an unknown or expired nonce are dropped. The nonce is not
                    // removed on use, so several devices can answer the same request.
                    if (!_pendingNonces.ContainsKey(nonce)) continue;
                }

                bool changed;
                lock (_gate)
                {
                    // Only address, ports and name count as a change, so a refresh of an unchanged
                    // device raises DeviceSeen but not DevicesChanged.
                    changed = !_devices.TryGetValue(device.InstanceKey, out var old)
                              || !Equals(old.Address, device.Address)
                              || old.ControlPort != device.ControlPort
                              || old.AudioPort != device.AudioPort
                              || !string.Equals(old.Name, device.Name, StringComparison.Ordinal);
                    // Stored even when unchanged, which refreshes LastSeenUtc and keeps the device
                    // from being pruned.
                    _devices[device.InstanceKey] = device;
                }
                DeviceSeen?.Invoke(device);
                if (changed) RaiseDevicesChanged();
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private void Prune()
    {
        var changed = false;
        lock (_gate)
        {
            // Devices use the same 10-second cutoff as nonces, while IsOnline uses 5 seconds, so a
            // silent device first sorts as offline and disappears 5 seconds later.
            var cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(10);
            foreach (var stale in _pendingNonces.Where(x => x.Value < cutoff).Select(x => x.Key).ToList())
                _pendingNonces.Remove(stale);
            foreach (var stale in _devices.Where(x => x.Value.LastSeenUtc < cutoff).Select(x => x.Key).ToList())
            {
                _devices.Remove(stale);
                changed = true;
            }
        }
        if (changed) RaiseDevicesChanged();
    }

    private void RaiseDevicesChanged() => DevicesChanged?.Invoke(Snapshot());

    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // The set removes duplicates, such as two adapters on the same subnet.
        var output = new HashSet<IPAddress> { IPAddress.Broadcast };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus is not OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask is null) continue;
                var ip = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                if (ip.Length != 4 || mask.Length != 4) continue;
                var broadcast = new byte[4];
                for (var i = 0; i < 4; i++) broadcast[i] = (byte)(ip[i] | (mask[i] ^ 0xFF));
                output.Add(new IPAddress(broadcast));
            }
        }
        return output;
    }

    public void Dispose()
    {
        // Cancelling and disposing the socket ends both loops; the transport loop then leaves
        // after its finally block.
        NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _udp?.Dispose();
        _udp = null;
    }
}

internal sealed record DiscoveredDevice(
    string DeviceId, string Name, string AppName, IPAddress Address,
    int ControlPort, int AudioPort, DateTime LastSeenUtc)
{
    public bool IsOnline => DateTime.UtcNow - LastSeenUtc < TimeSpan.FromSeconds(5);
    /// <summary>
    /// Combines id and control port; DeviceDiscovery uses it as the table key.
    /// </summary>
    public string InstanceKey => $"{DeviceId}|{ControlPort}";
    public override string ToString() => $"{Name} — {AppName}";
}
