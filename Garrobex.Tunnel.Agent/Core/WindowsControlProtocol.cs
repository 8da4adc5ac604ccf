/*
 * Frames JSON messages over a stream for the control pipe. WriteAsync serializes one value to
 * UTF-8, prefixes the body's length as a four-byte little-endian integer, and flushes. ReadAsync
 * reads exactly those four bytes, then exactly that many body bytes, and deserializes them.
 * ControlRequest carries a Command with whichever optional fields that command uses, and
 * ControlResponse answers with Ok or Error plus state. The class also names the pipe, the accepted
 * pipe versions and the install, data and owner-file paths.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Garrobex.Tunnel.Core;

namespace Garrobex.Tunnel.Agent.Core;

/// <summary>
/// A request that waits for the user's answer in the tray; Kind is "access" or "identity".
/// </summary>
public sealed record PendingApproval(Guid Id, string Kind, string Code, string? LocalCode, string? LocalFingerprint,
    string? PeerFingerprint, DateTimeOffset Expires);

/// <summary>
/// Fields a command does not use keep their defaults: Version 1, ports 0, Allow false, and null
/// elsewhere.
/// </summary>
public sealed record ControlRequest(string Command, int Version = 1, AgentConfig? Import = null, string? Certificate = null,
    string? OneUrl = null, int? TunnelDeviceId = null, int? ChallengeId = null, string? Nonce = null, string? Mode = null,
    int LocalPort = 0, int RemotePort = 0, string? Target = null, Guid? Id = null, bool Allow = false, string? Alias = null);

/// <summary>
/// The default ports are the same numbers as AgentConfig's defaults, 15432 and 5432.
/// </summary>
public sealed record ControlResponse(bool Ok, string? Error, string? DisplayCode = null, string? Mode = null, bool Enabled = false,
    TunnelAgentStatus? Status = null, PendingApproval? Approval = null, IReadOnlyList<TrustedMachineResponse>? Trusted = null,
    int LocalPort = 15432, int RemotePort = 5432, string? Target = null, bool NeedsSetup = false,
    IReadOnlyList<string>? ActivePeers = null, Dictionary<Guid, string>? PeerAliases = null, string? Version = null)
{
    /// <summary>
    /// Redeclared with a setter, so the list can be replaced after the response is built; it starts
    /// with the constructor's value.
    /// </summary>
    public IReadOnlyList<TrustedMachineResponse>? Trusted { get; set; } = Trusted;
}

/// <summary>
/// The tray and the service talk over one named pipe, one JSON message a frame behind its length
/// as four little-endian bytes.
/// </summary>
public static class WindowsControlProtocol
{
    public const string PipeName = "GarrobexTunnel.Control";
    /// <summary>
    /// Only pipe version 1 is listed.
    /// </summary>
    public static readonly int[] PipeVersions = [1];
    public static string InstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Garrobex Tunnel");
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex Tunnel");
    public static string OwnerFile => Path.Combine(DataDirectory, "owner.sid");

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var length = new byte[4];
        // If the stream ends before four bytes arrive, ReadExactlyAsync throws
        // EndOfStreamException.
        await stream.ReadExactlyAsync(length, token);
        // The length is a signed integer. Bytes 05 00 00 00 give a five-byte body, and a negative
        // length makes the allocation throw OverflowException.
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        await stream.ReadExactlyAsync(body, token);
        // A body of JSON null throws InvalidDataException, and malformed JSON throws
        // JsonException. The default options match the names WriteAsync uses.
        return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("Mensagem vazia.");
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // Length and body go out in a single write. A five-byte body makes a nine-byte frame that
        // starts 05 00 00 00.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }
}
