/*
 * Defines the wire formats: JSON discovery requests and replies, and binary audio and clock-sync
 * packets. Every binary packet starts with a 37-byte base header of a four-byte magic, a one-byte
 * type and a 32-byte session token, followed by little-endian fields. Build methods throw when the
 * token is not 32 bytes, while parse methods return false instead.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text.Json;

namespace MelraRo.AudioLink;

internal static class LinkProtocol
{
    public const int Version = 3;
    public const int DiscoveryPort = 48230;
    public const int ControlPort = 48231;
    public const int AudioPort = 48232;
    public const byte AudioType = 1;
    public const byte SyncRequestType = 2;
    public const byte SyncResponseType = 3;
    /// <summary>
    /// 4 magic bytes + 1 type byte + 32 token bytes = 37.
    /// </summary>
    public const int BaseHeaderSize = 37;
    /// <summary>
    /// 37 + 8 sequence + 8 timestamp + 2 payload length = 55, after which the PCM bytes follow.
    /// </summary>
    public const int AudioHeaderSize = 55;
    public const int PcmPayloadBytes = 960;

    private static ReadOnlySpan<byte> Magic => "ALN3"u8;

    public static byte[] BuildDiscoveryRequest(string clientId, string nonce)
    {
        var json = JsonSerializer.Serialize(new { kind = "discover", protocol = Version, nonce, clientId });
        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    public static bool TryParseDiscoveryResponse(ReadOnlySpan<byte> payload, IPAddress address,
        out string? nonce, out DiscoveredDevice? device)
    {
        nonce = null;
        device = null;
        try
        {
            // Any malformed JSON, missing required property or wrong value kind throws here or
            // below and ends in false.
            using var document = JsonDocument.Parse(payload.ToArray());
            var root = document.RootElement;
            // The reply must have kind "here" and a protocol equal to Version.
            if (!root.TryGetProperty("kind", out var kind) || kind.GetString() != "here" ||
                !root.TryGetProperty("protocol", out var protocol) || protocol.GetInt32() != Version)
                return false;
            // Read as optional, but the check below rejects a blank nonce.
            nonce = root.TryGetProperty("nonce", out var nonceElement) ? nonceElement.GetString()?.Trim() : null;
            var id = root.GetProperty("deviceId").GetString()?.Trim();
            var name = root.GetProperty("name").GetString()?.Trim();
            // Takes the first non-blank string among the alternative property names.
            var appName = ReadOptionalString(root, "appName", "app", "application");
            var control = root.GetProperty("controlPort").GetInt32();
            var audio = root.GetProperty("audioPort").GetInt32();
            // Both ports must lie in 1..65535.
            if (string.IsNullOrWhiteSpace(nonce) || string.IsNullOrWhiteSpace(id) ||
                control is <= 0 or > 65535 || audio is <= 0 or > 65535) return false;
            // Blank names get fixed default labels; the address comes from the UDP sender, not the
            // payload, and the time is the moment of parsing.
            device = new DiscoveredDevice(id, string.IsNullOrWhiteSpace(name) ? "Android" : name,
                string.IsNullOrWhiteSpace(appName) ? "JALBERIA App" : appName, address, control, audio, DateTime.UtcNow);
            return true;
        }
        catch { return false; }
    }

    private static string? ReadOptionalString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
        }
        return null;
    }

    public static byte[] BuildAudio(byte[] token, long sequence, long firstSampleTimestampNs, ReadOnlySpan<byte> pcm)
    {
        ValidateToken(token);
        var packet = new byte[AudioHeaderSize + pcm.Length];
        WriteBase(packet, AudioType, token);
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(BaseHeaderSize, 8), sequence);
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(45, 8), firstSampleTimestampNs);
        // The checked cast throws OverflowException when the PCM data is longer than 65535 bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(53, 2), checked((ushort)pcm.Length));
        pcm.CopyTo(packet.AsSpan(AudioHeaderSize));
        return packet;
    }

    public static bool TryParseSyncRequest(ReadOnlySpan<byte> packet, byte[] token, out long clientSendNs)
    {
        clientSendNs = 0;
        // The length must be exactly 45: the base header plus the 8-byte client send time.
        if (packet.Length != BaseHeaderSize + 8 || !HasBase(packet, SyncRequestType, token)) return false;
        clientSendNs = BinaryPrimitives.ReadInt64LittleEndian(packet.Slice(BaseHeaderSize, 8));
        return true;
    }

    public static byte[] BuildSyncResponse(byte[] token, long clientSendNs, long pcReceiveNs, long pcSendNs)
    {
        ValidateToken(token);
        // 37 + three 8-byte times = 61 bytes.
        var packet = new byte[BaseHeaderSize + 24];
        WriteBase(packet, SyncResponseType, token);
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(BaseHeaderSize, 8), clientSendNs);
        // Offsets 45 and 53 are BaseHeaderSize + 8 and + 16.
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(45, 8), pcReceiveNs);
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(53, 8), pcSendNs);
        return packet;
    }

    private static void WriteBase(Span<byte> packet, byte type, byte[] token)
    {
        ValidateToken(token);
        Magic.CopyTo(packet);
        packet[4] = type;
        token.CopyTo(packet.Slice(5, 32));
    }

    private static bool HasBase(ReadOnlySpan<byte> packet, byte type, byte[] token)
    {
        if (packet.Length < BaseHeaderSize || token.Length != 32) return false;
        // The token must match byte for byte; any other token rejects the packet.
        return packet.Slice(0, 4).SequenceEqual(Magic) && packet[4] == type &&
               packet.Slice(5, 32).SequenceEqual(token);
    }

    private static void ValidateToken(byte[] token)
    {
        if (token.Length != 32) throw new ArgumentException("Session token must have 32 bytes.", nameof(token));
    }
}
