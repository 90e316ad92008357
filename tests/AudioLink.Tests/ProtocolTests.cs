/*
 * Checks the wire format and parsing rules without a window: the byte layout of audio and sync
 * packets and their token check, discovery reply validation, settings loading with fallbacks, and
 * pair-link parsing. Packets are built with a fixed 32-byte token and read back at fixed offsets.
 * Settings are written to a TempSettings file before AppSettings.Load is called. Pair-link parsing
 * is a nonpublic static method on a nested dialog, so it is reached through reflection.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Xunit;

namespace MelraRo.AudioLink.Tests;

/// <summary>
/// The rules under the jobs: packet layouts, discovery replies, settings and the pairing link.
/// </summary>
public sealed class ProtocolTests
{
    /// <summary>
    /// The bytes are 1 to 32, so a reversed copy has the same length but different content.
    /// </summary>
    private static readonly byte[] Token = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    [Fact]
    public void AudioAndSyncPacketsFollowTheLayoutAndCheckTheToken()
    {
        var audio = LinkProtocol.BuildAudio(Token, 7, 123, new byte[960]);
        // The header is 55 bytes: a 4-byte magic, a 1-byte type, the 32-byte token, two 64-bit
        // values at offsets 37 and 45, and a 16-bit payload length at offset 53.
        Assert.Equal(55 + 960, audio.Length);
        Assert.Equal("ALN3", Encoding.ASCII.GetString(audio, 0, 4));
        Assert.Equal(LinkProtocol.AudioType, audio[4]);
        Assert.Equal(Token, audio.Skip(5).Take(32));
        Assert.Equal((7L, 123L, (ushort)960), (BitConverter.ToInt64(audio, 37), BitConverter.ToInt64(audio, 45), BitConverter.ToUInt16(audio, 53)));

        var response = LinkProtocol.BuildSyncResponse(Token, 1, 2, 3);
        // The response is 37 header bytes plus three 64-bit values: 37 + 24 = 61.
        Assert.Equal((61, LinkProtocol.SyncResponseType), (response.Length, response[4]));
        Assert.Equal((1L, 2L, 3L), (BitConverter.ToInt64(response, 37), BitConverter.ToInt64(response, 45), BitConverter.ToInt64(response, 53)));

        var request = new byte[45];
        // Copying the first 37 bytes of the audio packet reuses its magic and token, and only the
        // type byte is changed.
        Array.Copy(audio, request, 37);
        request[4] = LinkProtocol.SyncRequestType;
        BitConverter.GetBytes(99L).CopyTo(request, 37);
        Assert.True(LinkProtocol.TryParseSyncRequest(request, Token, out var sent) && sent == 99);
        Assert.False(LinkProtocol.TryParseSyncRequest(request, Token.Reverse().ToArray(), out _));
        // Each failing case changes one thing: the token content, a length one byte short of 45,
        // or a token length of 31.
        Assert.False(LinkProtocol.TryParseSyncRequest(request.Take(44).ToArray(), Token, out _));
        Assert.False(LinkProtocol.TryParseSyncRequest(request, new byte[31], out _));
        Assert.Throws<ArgumentException>(() => LinkProtocol.BuildAudio(new byte[31], 0, 0, new byte[960]));
    }

    [Theory]
    [InlineData(true, "{\"kind\":\"here\",\"protocol\":3,\"nonce\":\"n\",\"deviceId\":\"d\",\"name\":\" \",\"controlPort\":1,\"audioPort\":2}")]
    [InlineData(false, "{\"kind\":\"here\",")]
    [InlineData(false, "{\"kind\":\"here\",\"protocol\":2,\"nonce\":\"n\",\"deviceId\":\"d\",\"name\":\"\",\"controlPort\":1,\"audioPort\":2}")]
    [InlineData(false, "{\"kind\":\"here\",\"protocol\":3,\"deviceId\":\"d\",\"name\":\"\",\"controlPort\":1,\"audioPort\":2}")]
    [InlineData(false, "{\"kind\":\"here\",\"protocol\":3,\"nonce\":\"n\",\"deviceId\":\"d\",\"name\":\"\",\"controlPort\":0,\"audioPort\":2}")]
    [InlineData(false, "{\"kind\":\"here\",\"protocol\":3,\"nonce\":\"n\",\"deviceId\":\"d\",\"name\":\"\",\"controlPort\":1,\"audioPort\":65536}")]
    public void DiscoveryReplyIsRejectedWhenMalformedForeignWithoutNonceOrOutOfRange(bool accepted, string reply)
    {
        Assert.Equal(accepted, LinkProtocol.TryParseDiscoveryResponse(Encoding.UTF8.GetBytes(reply), IPAddress.Loopback, out var nonce, out var device));
        if (accepted) Assert.Equal(("n", "d|1", "Android"), (nonce, device!.InstanceKey, device.Name));
    }

    [Fact]
    public void LoadRegeneratesACopiedFileAndFallsBackOnBadValues()
    {
        using var settings = new TempSettings();
        // The file's ComputerIdentity belongs to another machine, so the ClientId is replaced, the
        // name becomes this machine's name and the device is cleared. Port 70000 is out of range
        // and falls back to 48231.
        settings.Write("{\"ClientId\":\"copiado\",\"ClientName\":\"OUTRO-PC\",\"ComputerIdentity\":\"outra-maquina\",\"AudioDeviceName\":\"tone\",\"SavedControlPort\":70000}");
        var loaded = AppSettings.Load();
        Assert.NotEqual("copiado", loaded.ClientId);
        Assert.Equal((Environment.MachineName, null, 48231), (loaded.ClientName, loaded.AudioDeviceName, loaded.SavedControlPort));
        // A second load returns the same new id, so the regenerated settings were saved.
        Assert.Equal(loaded.ClientId, AppSettings.Load().ClientId);

        // JSON that cannot be read gives fresh defaults, with a new id and automatic mode off.
        settings.Write("{ ilegível");
        var fallback = AppSettings.Load();
        Assert.NotEqual(loaded.ClientId, fallback.ClientId);
        Assert.False(fallback.AutoConnectAndSend);
    }

    [Fact]
    public void PairLinkGivesHostAndPortAndRefusesOtherLinks()
    {
        var parse = typeof(MainForm).GetNestedType("ManualConnectDialog", BindingFlags.NonPublic)!
            .GetMethod("TryParsePairLink", BindingFlags.NonPublic | BindingFlags.Static)!;
        (bool, IPAddress?, int) Parse(string value)
        {
            // The two null slots receive the out parameters after Invoke, and the port is read
            // even when parsing fails.
            var args = new object?[] { value, null, null };
            var ok = (bool)parse.Invoke(null, args)!;
            return (ok, ok ? (IPAddress)args[1]! : null, (int)args[2]!);
        }

        Assert.Equal((true, IPAddress.Parse("10.0.0.5"), 50000), Parse("sola://pair?host=10.0.0.5&port=50000"));
        // The scheme is matched without regard to case and the parameters can come in any order.
        // The out-of-range port 99999 falls back to 48231.
        Assert.Equal((true, IPAddress.Parse("10.0.0.5"), 48231), Parse("SOLA://pair?port=99999&host=10.0.0.5"));
        Assert.False(Parse("http://pair?host=10.0.0.5").Item1);
        // A host given as a name instead of an IP address is refused.
        Assert.False(Parse("sola://pair?host=celular").Item1);
    }
}
