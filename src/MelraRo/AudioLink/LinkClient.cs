using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MelraRo.AudioLink;

/// <summary>
/// SessionId keys the streamer's targets; Token goes in every audio packet and must match sync
/// requests.
/// </summary>
internal sealed record LinkSession(string SessionId, byte[] Token, string DeviceId, string DeviceName, string AppName, IPAddress Address, int ControlPort, int AudioPort);
internal sealed record LinkConnectResult(bool Success, bool Busy, string Message, LinkSession? Session);
