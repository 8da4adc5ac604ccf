/*
 * Runs one WebSocket session with the tunnel server and relays PostgreSQL TCP traffic over it as
 * Base64 Data messages, keyed by request id and stream id. RunAsync sends Hello and then
 * dispatches each message. On protocol 4 it signs the server's challenge. It answers
 * ConnectRequests through AnswerAsync and the prompt. When it asked for a target itself, it opens
 * a loopback listener once Connected arrives. Open registers each accepted or locally dialed
 * socket in _streams and pumps local reads to the tunnel, while incoming Data is written to the
 * same socket. TryBeginUpdate checks _peers, _streams and _prompts under _gate.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Garrobex.Tunnel.Core;
using Garrobex.Tunnel.Protocol;
using static Garrobex.Tunnel.Protocol.TunnelMessageTypes;

namespace Garrobex.Tunnel.Agent.Core;

/// <summary>
/// Fingerprint is this machine's certificate fingerprint, known once it runs on protocol 4.
/// </summary>
public sealed record TunnelAgentStatus(string State, string? Message, string? DisplayCode, string? PeerCode, string? Fingerprint);

public sealed record TunnelStatusChanged(TunnelAgentStatus Status);

/// <summary>
/// One session with the tunnel server: answers the machines that ask for this one's PostgreSQL
/// and, with ConnectAsync, also opens one connection to another machine, served on
/// 127.0.0.1:LocalPostgresPort. Status lines go to the given writer, when there is one.
/// </summary>
public sealed class TunnelAgent(AgentConfig config, IAuthorizationPrompt prompt, TextWriter? log = null)
{
    /// <summary>
    /// The value is a task, so a stream can be registered while its local connection is still being
    /// made. Data and Close then find the entry and wait on it or dispose it.
    /// </summary>
    readonly ConcurrentDictionary<(Guid Request, long Stream), Task<TcpClient>> _streams = new();
    /// <summary>
    /// Maps request ids to the peer's display code, filled only by Connected. An OpenStream for a
    /// request id that is not here is ignored.
    /// </summary>
    readonly ConcurrentDictionary<Guid, string> _peers = new();
    readonly Lock _gate = new();
    TunnelConnection? _tunnel;
    string? _displayCode, _fingerprint;
    /// <summary>
    /// Counts AnswerAsync calls that are in progress; it is only changed under _gate.
    /// </summary>
    int _prompts;
    bool _updating;
    /// <summary>
    /// Shared by all outgoing streams; Interlocked.Increment makes the first id 1.
    /// </summary>
    long _nextStream;

    public event EventHandler<TunnelStatusChanged>? StatusChanged;

    /// <summary>
    /// Distinct is needed because the same peer code can appear under several request ids.
    /// </summary>
    public string[] ActivePeerCodes => [.. _peers.Values.Distinct()];

    public Task RunIncomingOnlyAsync(CancellationToken token) => RunAsync(null, token);

    public Task ConnectAsync(string code, CancellationToken token) => DisplayCodeGenerator.IsValid(code)
        ? RunAsync(code, token) : throw new ArgumentException("Codigo invalido. Use o formato 000-000.");

    /// <summary>
    /// Granted only with no connection, stream or prompt open; until EndUpdate new requests are refused.
    /// </summary>
    public bool TryBeginUpdate()
    {
        // Sets the flag and returns it in one step. If anything is open, it returns false and also
        // clears any earlier flag.
        lock (_gate) return _updating = _peers.IsEmpty && _streams.IsEmpty && _prompts == 0;
    }

    public void EndUpdate()
    {
        lock (_gate) _updating = false;
    }

    async Task RunAsync(string? target, CancellationToken token)
    {
        var identity = config.Identity ?? throw new InvalidOperationException("Maquina nao registrada. Use register.");
        config.ValidateServerUrl();
        // A new request id is created only when there is a target to connect to; with
        // incoming-only runs, no id is created.
        Guid? outgoing = target is null ? null : Guid.NewGuid();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var socket = new ClientWebSocket();
        // Protocol 3 or lower runs without a certificate. Otherwise the PFX sits beside the loaded
        // config, or, when the config was never loaded, EndToEndIdentity places it beside
        // DefaultPath.
        using var certificate = config.ProtocolVersion >= 4
            ? EndToEndIdentity.LoadOrCreate(config.LoadedPath is null ? null : Path.GetDirectoryName(config.LoadedPath)) : null;
        // Set on each run so that every Report carries the current fingerprint, or null without a
        // certificate.
        _fingerprint = certificate is null ? null : EndToEndIdentity.Fingerprint(certificate);
        TcpListener? listener = null;
        try
        {
            var server = new UriBuilder(config.ServerUrl);
            server.Scheme = server.Scheme == "https" ? "wss" : "ws";
            await socket.ConnectAsync(server.Uri, token);
            // Stored in a field because AnswerAsync, AcceptAsync and Open send through it from
            // background tasks.
            var tunnel = _tunnel = new TunnelConnection(socket);
            // The session token, device id and certificate are sent only when there is a
            // certificate, which is only on protocol 4 or higher.
            await tunnel.SendAsync(new()
            {
                Type = Hello, ProtocolVersion = config.ProtocolVersion, MachineId = identity.MachineId, MachineSecret = identity.MachineSecret,
                SessionToken = certificate is null ? null : config.TunnelSessionToken,
                TunnelDeviceId = certificate is null ? null : config.OneTunnelDeviceId,
                DeviceCertificate = certificate is null ? null : Convert.ToBase64String(certificate.Export(X509ContentType.Cert)),
            }, token);
            // The loop ends when ReceiveAsync returns null, and the throw after it means RunAsync
            // never completes normally; it always ends with an exception or a cancellation.
            while (await tunnel.ReceiveAsync(stop.Token) is { } message)
            {
                (Guid Request, long Stream) key = (message.RequestId ?? Guid.Empty, message.StreamId);
                switch (message.Type)
                {
                    // Without a certificate, a DeviceChallenge matches no case and is ignored.
                    case DeviceChallenge when certificate is not null:
                        // The challenge text is signed as UTF-8; a missing challenge is signed as
                        // an empty string.
                        await tunnel.SendAsync(new() { Type = DeviceProof, Signature = EndToEndIdentity.SignUtf8(certificate, message.Challenge ?? "") }, token);
                        break;
                    case HelloOk:
                        _displayCode = message.DisplayCode;
                        Report("online", $"Conectado ao servidor. Codigo deste computador: {_displayCode}");
                        // The outgoing request is sent only after HelloOk, once the server has
                        // accepted this machine.
                        if (outgoing is not null)
                            await tunnel.SendAsync(new() { Type = ConnectRequest, RequestId = outgoing, TargetCode = target }, token);
                        break;
                    case ConnectRequest:
                        // Not awaited, so a prompt waiting on the user does not block the receive
                        // loop.
                        _ = AnswerAsync(message, stop.Token);
                        break;
                    case AuthorizationRequired:
                        Report("waiting", $"Aguardando autorizacao de {target}...", target);
                        break;
                    case Connected when message.RequestId is { } connected:
                        // Recorded for both directions: the connection this machine asked for and
                        // the ones it granted.
                        _peers[connected] = message.DisplayCode ?? "";
                        if (connected == outgoing)
                        {
                            // Only this machine's own request opens a listener. If the port is
                            // taken, Start throws SocketException, which ends the session through
                            // the finally block.
                            listener = new(IPAddress.Loopback, config.LocalPostgresPort);
                            listener.Start();
                            // Runs until stop is cancelled or the listener is stopped in the
                            // finally block.
                            _ = AcceptAsync(listener, connected, stop.Token);
                            Report("connected", $"Conectado a {message.DisplayCode}. PostgreSQL em 127.0.0.1:{config.LocalPostgresPort}.", message.DisplayCode);
                        }
                        else Report("connected", $"{message.DisplayCode} conectado.", message.DisplayCode);
                        break;
                    case OpenStream when _peers.ContainsKey(key.Request):
                        // Registers the connecting task at once, so Data that arrives while
                        // PostgreSQL is being dialed waits for the connection instead of being
                        // dropped.
                        Open(key, ConnectLocalAsync(stop.Token), stop.Token);
                        break;
                    case Data when _streams.TryGetValue(key, out var client):
                        // A failed connect or write drops the data. Open's read loop meets the
                        // same failure and closes the stream.
                        try { await (await client).GetStream().WriteAsync(Convert.FromBase64String(message.Data ?? ""), stop.Token); }
                        catch (Exception exception) when (exception is not OperationCanceledException) { }
                        break;
                    case CloseStream:
                        // When the peer closes a stream, Close removes it here, so the Close in
                        // Open later returns false and no CloseStream is echoed back.
                        Close(key);
                        break;
                    case Error:
                        // An Error without a request id, or one for this machine's own request,
                        // ends the whole session; the exception text falls back to ErrorCode.
                        if (message.RequestId is not { } failed || failed == outgoing)
                            throw new InvalidOperationException(message.Message ?? message.ErrorCode);
                        // An Error for another request drops only that peer and its streams, and
                        // the session goes on.
                        _peers.TryRemove(failed, out _);
                        foreach (var stream in _streams.Keys.Where(stream => stream.Request == failed)) Close(stream);
                        Report("online", message.Message);
                        break;
                }
            }
            throw new InvalidOperationException("Conexao com o servidor encerrada.");
        }
        finally
        {
            // Cancelling stops AcceptAsync, the Open read loops and any pending AnswerAsync before
            // the socket is disposed.
            stop.Cancel();
            listener?.Stop();
            // Streams are closed here without sending CloseStream, because the session is ending.
            foreach (var stream in _streams.Keys) Close(stream);
            _peers.Clear();
            Report("stopped", "Agente desconectado.");
        }
    }

    async Task AnswerAsync(TunnelMessage request, CancellationToken token)
    {
        bool updating;
        // The flag is read and the counter incremented under the same lock TryBeginUpdate uses, so
        // an update cannot start between the two. While updating, the counter is left alone, and
        // the finally block skips the decrement to match.
        lock (_gate) { updating = _updating; if (!updating) _prompts++; }
        try
        {
            // A trusted request is allowed without asking, and during an update every request is
            // refused without asking.
            var allowed = !updating && (request.Trust || await AskAsync(request, token));
            // Trust is set on the reply only when the request was not already trusted, that is,
            // when the prompt approved it.
            await _tunnel!.SendAsync(allowed ? new() { Type = Allow, RequestId = request.RequestId, Trust = !request.Trust } : new()
            {
                Type = Error, RequestId = request.RequestId, ErrorCode = updating ? "UPDATING" : "DENIED",
                Message = updating ? "Atualizacao em andamento. Tente novamente em instantes." : $"Acesso negado por {_displayCode}.",
            }, token);
            if (!allowed) Report("online", $"Pedido de {request.SourceCode} recusado.", request.SourceCode);
        }
        finally { if (!updating) lock (_gate) _prompts--; }
    }

    async Task<bool> AskAsync(TunnelMessage request, CancellationToken token)
    {
        // Tells the server before prompting. On the requesting agent, this message shows as the
        // "waiting" state.
        await _tunnel!.SendAsync(new() { Type = AuthorizationRequired, RequestId = request.RequestId }, token);
        Report("authorizing", $"{request.SourceCode} pede autorizacao.", request.SourceCode);
        // A request that carries a device fingerprint shows both fingerprints through
        // ConfirmPeerAsync; otherwise only the code is shown.
        return request.DeviceFingerprint is null
            ? await prompt.ConfirmAsync(request.SourceCode ?? "", token)
            : await prompt.ConfirmPeerAsync(_displayCode ?? "", _fingerprint, request.SourceCode ?? "", request.DeviceFingerprint, token);
    }

    async Task AcceptAsync(TcpListener listener, Guid request, CancellationToken token)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                // The id is taken before OpenStream is sent, so each accepted client gets its own
                // id: 1, 2, 3 and so on.
                var stream = Interlocked.Increment(ref _nextStream);
                await _tunnel!.SendAsync(new() { Type = OpenStream, RequestId = request, StreamId = stream }, token);
                Open((request, stream), Task.FromResult(client), token);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    async Task<TcpClient> ConnectLocalAsync(CancellationToken token)
    {
        var client = new TcpClient();
        // A failed connect disposes the client before rethrowing. Open catches the exception and
        // closes the stream.
        try { await client.ConnectAsync(IPAddress.Loopback, config.RemotePostgresPort, token); }
        catch { client.Dispose(); throw; }
        return client;
    }

    /// <summary>
    /// Carries what the local socket reads to the peer; a local close, or a local connection that
    /// failed, closes the stream on both sides.
    /// </summary>
    async void Open((Guid Request, long Stream) key, Task<TcpClient> connecting, CancellationToken token)
    {
        // Registered before awaiting, so Data and CloseStream can find the stream while it
        // connects.
        _streams[key] = connecting;
        try
        {
            var local = (await connecting).GetStream();
            // Each read becomes one Data message. A full 16384-byte read becomes 21848 Base64
            // characters.
            var buffer = new byte[16384];
            // A read of 0 means PostgreSQL or the local client closed the socket, which ends the
            // loop.
            for (int read; (read = await local.ReadAsync(buffer, token)) > 0;)
                await _tunnel!.SendAsync(new() { Type = Data, RequestId = key.Request, StreamId = key.Stream, Data = Convert.ToBase64String(buffer, 0, read) }, token);
        }
        catch (Exception) { }
        // Only the caller that actually removes the entry sends CloseStream, so each close is
        // reported once.
        try { if (Close(key)) await _tunnel!.SendAsync(new() { Type = CloseStream, RequestId = key.Request, StreamId = key.Stream }, token); }
        catch (Exception) { }
    }

    bool Close((Guid Request, long Stream) key)
    {
        if (!_streams.TryRemove(key, out var client)) return false;
        // The client is disposed only once its connection has completed; a connect that failed or
        // was cancelled has nothing to dispose.
        client.ContinueWith(connected => connected.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        return true;
    }

    void Report(string state, string? message, string? peer = null)
    {
        // A null message writes an empty line to the log.
        log?.WriteLine(message);
        // Handlers run on whichever thread calls Report: the receive loop or one of the background
        // tasks.
        StatusChanged?.Invoke(this, new(new(state, message, _displayCode, peer, _fingerprint)));
    }
}
