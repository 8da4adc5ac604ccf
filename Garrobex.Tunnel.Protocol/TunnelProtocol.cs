/*
 * Defines the message vocabulary and message shape of a tunnel protocol, plus a framing layer that
 * carries each message as one JSON WebSocket text frame. TunnelMessageTypes supplies the string
 * values for TunnelMessage.Type. TunnelMessage is one flat record whose optional fields are filled
 * according to that type. TunnelConnection serialises a message to UTF-8 JSON on send, and on
 * receive it joins the fragments of a frame before deserialising them.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;

namespace Garrobex.Tunnel.Protocol;

public static class TunnelMessageTypes
{
    public const string Hello = "HELLO";
    public const string DeviceChallenge = "DEVICE_CHALLENGE";
    public const string DeviceProof = "DEVICE_PROOF";
    public const string HelloOk = "HELLO_OK";
    public const string ConnectRequest = "CONNECT_REQUEST";
    public const string AuthorizationRequired = "AUTHORIZATION_REQUIRED";
    public const string PairRequest = "PAIR_REQUEST";
    public const string Allow = "ALLOW";
    public const string Connected = "CONNECTED";
    public const string OpenStream = "OPEN_STREAM";
    public const string Data = "DATA";
    public const string CloseStream = "CLOSE_STREAM";
    public const string Ping = "PING";
    public const string Pong = "PONG";
    public const string Error = "ERROR";
}

public sealed record TunnelMessage
{
    public required string Type { get; init; }
    public int ProtocolVersion { get; init; }
    public Guid? RequestId { get; init; }
    public Guid? MachineId { get; init; }
    public string? MachineSecret { get; init; }
    public string? SessionToken { get; init; }
    public string? Capability { get; init; }
    public int? TunnelDeviceId { get; init; }
    public int? ComputerId { get; init; }
    public int? TargetTunnelDeviceId { get; init; }
    public int? TargetComputerId { get; init; }
    public string? DeviceFingerprint { get; init; }
    public string? DeviceCertificate { get; init; }
    public string? Challenge { get; init; }
    public string? Signature { get; init; }
    public string? DisplayCode { get; init; }
    public string? TargetCode { get; init; }
    public string? SourceCode { get; init; }
    public bool Trust { get; init; }
    public bool Probe { get; init; }
    public long StreamId { get; init; }
    public string? Data { get; init; }
    public string? ErrorCode { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Excluded from JSON, so SendAsync never carries it across the socket and ReceiveAsync never
    /// fills it; only the string Data field travels on the wire.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[]? BinaryData { get; init; }
}

/// <summary>
/// One TunnelMessage per WebSocket text frame; sends are serialised since a WebSocket takes one
/// send at a time.
/// </summary>
public sealed class TunnelConnection(WebSocket socket)
{
    readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync(TunnelMessage message, CancellationToken token = default)
    {
        // If the token is cancelled while waiting, WaitAsync throws before the try block, so no
        // Release runs for a slot that was never taken.
        await _send.WaitAsync(token);
        try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, token); }
        finally { _send.Release(); }
    }

    /// <summary>
    /// Null once the other side closed the socket.
    /// </summary>
    public async Task<TunnelMessage?> ReceiveAsync(CancellationToken token = default)
    {
        var buffer = new ArrayBufferWriter<byte>();
        while (true)
        {
            // Each read asks for at least 16384 free bytes after what is already written, and the
            // writer grows as needed, so a message arriving in several fragments accumulates until
            // EndOfMessage.
            var result = await socket.ReceiveAsync(buffer.GetMemory(16384), token);
            // A close frame that arrives partway through a message drops the bytes gathered so
            // far.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            buffer.Advance(result.Count);
            if (result.EndOfMessage) return JsonSerializer.Deserialize<TunnelMessage>(buffer.WrittenSpan);
        }
    }
}
