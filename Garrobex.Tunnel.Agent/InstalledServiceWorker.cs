/*
 * Runs as a Windows background service that hosts a tunnel agent and gives a tray client a local
 * named-pipe control channel. ExecuteAsync reads the installing user's SID, starts the agent if
 * the saved configuration enables it, then runs two pipe listeners and a supervisor until the
 * service stops. Each connection is identity-checked and carries one request; most requests go
 * through HandleAsync, which edits the configuration and starts or stops the agent under the
 * _commands semaphore, the same lock the supervisor and the update lease take. The agent calls
 * back through IAuthorizationPrompt, and its questions wait in _approvals until a client approves
 * them or two minutes pass.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Garrobex.Tunnel.Agent.Core;
using Garrobex.Tunnel.Core;

namespace Garrobex.Tunnel.Agent;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class InstalledServiceWorker : BackgroundService, IAuthorizationPrompt
{
    /// <summary>
    /// Loaded once at construction; initialize may replace the whole object, and StartAgent passes
    /// whichever instance is current at that moment.
    /// </summary>
    AgentConfig _config = AgentConfig.Load();
    /// <summary>
    /// Single-slot lock that serializes control commands, the supervisor's restart check and the
    /// update lease's grant and release, so none of them sees the agent half started or half
    /// stopped.
    /// </summary>
    readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Agent questions awaiting a user decision, keyed by PendingApproval id; AskAsync adds and
    /// removes entries, while approve and StopAgentAsync complete them.
    /// </summary>
    readonly ConcurrentDictionary<Guid, (PendingApproval View, TaskCompletionSource<bool> Decision)> _approvals = new();
    TunnelAgent? _agent;
    /// <summary>
    /// Last reported state, overwritten by the agent's StatusChanged events and by unpair, pause or
    /// a failed run.
    /// </summary>
    TunnelAgentStatus _status = new("stopped", "Servico pronto. Configure e inicie pela bandeja.", null, null, null);
    /// <summary>
    /// Task of the current agent run; starting completed lets the first StartAgent proceed and lets
    /// the supervisor treat a finished run as needing a restart.
    /// </summary>
    Task _run = Task.CompletedTask;
    /// <summary>
    /// True while an update lease is held; blocks restarts and most commands.
    /// </summary>
    bool _maintenance;
    CancellationTokenSource? _runStop;
    CancellationToken _serviceToken;
    /// <summary>
    /// Installing user's SID string from the owner file; besides LocalSystem and administrators,
    /// only this user may use the pipe.
    /// </summary>
    string _owner = "";

    /// <summary>
    /// An update counts as in progress whenever this marker file exists, checked on the file system
    /// at every read.
    /// </summary>
    static bool UpdatePending => File.Exists(Path.Combine(WindowsControlProtocol.InstallDirectory, "update-pending.json"));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _serviceToken = stoppingToken;
        _owner = File.ReadAllText(WindowsControlProtocol.OwnerFile).Trim();
        // Constructing a SecurityIdentifier throws on a malformed SID string, so a bad owner file
        // stops the service here before any pipe is opened.
        _ = new SecurityIdentifier(_owner);
        // With an update marker present the start is skipped; the supervisor starts the agent once
        // the marker is gone.
        if (_config.ServiceEnabled && !UpdatePending) StartAgent();
        try
        {
            // Two listener loops let two clients be served at once; WhenAll ends only after all
            // three loops end, and the finally stops the agent even if one of them faulted.
            await Task.WhenAll(Enumerable.Range(0, 2)
                .Select(_ => ListenAsync(stoppingToken))
                .Append(SuperviseAsync(stoppingToken)));
        }
        finally { await StopAgentAsync(); }
    }

    /// <summary>
    /// Every five seconds restarts the agent if it is enabled, no lease or marker is present, and
    /// its last run has ended, whether by failure or by a stop.
    /// </summary>
    async Task SuperviseAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), token);
                await _commands.WaitAsync(token);
                try
                {
                    if (!_maintenance && !UpdatePending && _config.ServiceEnabled && _run.IsCompleted)
                        StartAgent();
                }
                finally { _commands.Release(); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Builds the pipe ACL: inherited rules are dropped, any network logon is denied outright, the
    /// owner gets read/write, and the service's own account, LocalSystem and Administrators get
    /// full control.
    /// </summary>
    PipeSecurity Security()
    {
        var access = new PipeSecurity();
        access.SetAccessRuleProtection(true, false);
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(_owner), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        foreach (var identity in new[] { WindowsIdentity.GetCurrent().User!, new(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            access.AddAccessRule(new PipeAccessRule(identity, PipeAccessRights.FullControl, AccessControlType.Allow));
        return access;
    }

    async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // A fresh server instance is created per connection and disposed at the end of the
            // iteration, including on continue, so each client gets a single request.
            using var pipe = NamedPipeServerStreamAcl.Create(WindowsControlProtocol.PipeName, PipeDirection.InOut, 8,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, Security());
            try
            {
                await pipe.WaitForConnectionAsync(token);
                var allowed = false;
                // RunAsClient impersonates the connected client so WindowsIdentity.GetCurrent
                // reports the caller rather than the service account, repeating the ACL's intent
                // in code.
                pipe.RunAsClient(() =>
                {
                    using var client = WindowsIdentity.GetCurrent();
                    allowed = client.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true ||
                              client.User?.Value == _owner ||
                              new WindowsPrincipal(client).IsInRole(WindowsBuiltInRole.Administrator);
                });
                // The exception lands in the general catch below, which sends its message back as
                // a failed response.
                if (!allowed)
                    throw new UnauthorizedAccessException("Acesso restrito ao usuario que instalou o Garrobex Tunnel.");
                // The ten-second limit covers only reading the request; if it fires, the
                // cancellation fails the filter below because the service token is not cancelled,
                // so the client gets an error reply and the loop continues.
                using var connectionTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectionTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                var request = await WindowsControlProtocol.ReadAsync<ControlRequest>(pipe, connectionTimeout.Token);
                // Ping is answered without taking the command lock, so it works during
                // maintenance; a client with an unsupported version gets no reply and the pipe
                // simply closes.
                if (request.Command == "ping") { if (WindowsControlProtocol.PipeVersions.Contains(request.Version)) await WindowsControlProtocol.WriteAsync(pipe, new ControlResponse(true, null, null, null, false, null, null, null, 15432, 5432, null, false, null, null, null), token); continue; }
                if (request.Command == "hold-update")
                {
                    // Holding off updates requires LocalSystem or an administrator; matching the
                    // owner SID is not enough here.
                    var administrator = false;
                    pipe.RunAsClient(() =>
                    {
                        using var client = WindowsIdentity.GetCurrent();
                        administrator = client.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true ||
                                        new WindowsPrincipal(client).IsInRole(WindowsBuiltInRole.Administrator);
                    });
                    if (!administrator)
                        throw new UnauthorizedAccessException("Somente administradores podem adiar atualizacoes.");
                    await HoldUpdateLeaseAsync(pipe, token);
                    continue;
                }
                var response = await HandleAsync(request, token);
                await WindowsControlProtocol.WriteAsync(pipe, response, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Best-effort error reply with no token, since the service token may be what
                // failed; a write failure because the client has gone is ignored.
                try { await WindowsControlProtocol.WriteAsync(pipe, new ControlResponse(false, exception.Message, null, null, false, null, null, null, 15432, 5432, null, false, null, null, null), CancellationToken.None); } catch { }
            }
        }
    }

    /// <summary>
    /// Grants a lease only when none is held, no approvals are pending, the agent exists or the
    /// service is disabled or an update is already pending, and the agent accepts TryBeginUpdate.
    /// While granted, _maintenance blocks restarts and most commands until the client sends one
    /// byte, closes the pipe so ReadAsync returns zero, or the service stops.
    /// </summary>
    async Task HoldUpdateLeaseAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        var granted = false;
        await _commands.WaitAsync(token);
        TunnelAgent? frozen;
        try
        {
            // Captured so EndUpdate reaches the same agent that accepted TryBeginUpdate. Example:
            // enabled service, no agent yet, no marker, so the middle condition is false and the
            // lease is refused.
            frozen = _agent;
            granted = !_maintenance && _approvals.IsEmpty && (!_config.ServiceEnabled || frozen != null || UpdatePending) &&
                      (frozen?.TryBeginUpdate() ?? true);
            if (granted) _maintenance = true;
        }
        finally { _commands.Release(); }
        try
        {
            await WindowsControlProtocol.WriteAsync(pipe, new ControlResponse(granted, granted ? null : "Update adiado: conexoes ou autorizacoes em andamento.", null, null, false, null, null, null, 15432, 5432, null, false, null, null, null), token);
            if (granted) _ = await pipe.ReadAsync(new byte[1], token);
        }
        finally
        {
            if (granted)
            {
                // Cleanup must complete even if this lease or service is cancelled.
                await _commands.WaitAsync(CancellationToken.None);
                try { frozen?.EndUpdate(); _maintenance = false; }
                finally { _commands.Release(); }
            }
        }
    }

    /// <summary>
    /// During a lease or while the marker exists, the reported state becomes updating; the approval
    /// shown is the one expiring soonest, and the flag after the target code stays true until
    /// initialize has run.
    /// </summary>
    ControlResponse Snapshot() => new(true, null, _config.Identity?.DisplayCode, _config.PreferredMode, _config.ServiceEnabled,
        _maintenance || UpdatePending ? _status with { State = "updating", Message = "Atualizacao segura em andamento." } : _status,
        _approvals.Values.OrderBy(approval => approval.View.Expires).Select(approval => approval.View).FirstOrDefault(), null,
        _config.LocalPostgresPort, _config.RemotePostgresPort, _config.LastTargetCode, !_config.ServiceInitialized,
        _agent?.ActivePeerCodes, null, typeof(InstalledServiceWorker).Assembly.GetName().Version?.ToString());

    /// <summary>
    /// Runs every non-ping command under the command lock; exceptions from validation or remote
    /// calls propagate to ListenAsync, which turns them into a failed response.
    /// </summary>
    async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken token)
    {
        await _commands.WaitAsync(token);
        try
        {
            // During an update only status and trusted pass.
            if ((_maintenance || UpdatePending) && request.Command is not ("status" or "trusted"))
                return new(false, "Atualizacao em andamento. Aguarde alguns instantes.");
            switch (request.Command)
            {
                case "status":
                    return Snapshot();
                case "initialize":
                    // Initialization happens once; an existing identity is never overwritten, even
                    // if the flag was never set.
                    if (_config.ServiceInitialized || _config.Identity != null)
                        return new(false, "Este servico ja foi configurado. A identidade existente foi preservada.");
                    var imported = request.Import;
                    if (imported != null)
                    {
                        imported.ValidateServerUrl();
                        ValidatePorts(imported.LocalPostgresPort, imported.RemotePostgresPort);
                        // A malformed display code or a machine secret over 256 characters rejects
                        // the import before anything is written.
                        if (imported.Identity != null && (!DisplayCodeGenerator.IsValid(imported.Identity.DisplayCode) || imported.Identity.MachineSecret.Length > 256)) throw new ArgumentException("Identidade de origem invalida.");
                        if (request.Certificate != null)
                        {
                            // Decoded certificate bytes are zeroed after the import whether or not
                            // it succeeds.
                            var certificateBytes = Convert.FromBase64String(request.Certificate);
                            try { EndToEndIdentity.Import(certificateBytes, WindowsControlProtocol.DataDirectory); }
                            finally { CryptographicOperations.ZeroMemory(certificateBytes); }
                        }
                        _config = imported;
                    }
                    // Initialization leaves the service disabled; the user must send start.
                    _config.ServiceInitialized = true; _config.ServiceEnabled = false; _config.Save();
                    return Snapshot();
                case "enroll":
                    if (!_config.ServiceInitialized || _config.Identity == null) return new(false, "Conclua a configuracao inicial do servico antes do enrollment.");
                    if (request.OneUrl == null || request.TunnelDeviceId is not > 0 || request.ChallengeId is not > 0 ||
                        string.IsNullOrWhiteSpace(request.Nonce) || request.Nonce.Length > 512 ||
                        request.Mode is not ("server" or "client"))
                        throw new ArgumentException("Enrollment invalido. Informe dispositivo, challenge, nonce e papel.");
                    // Enrollment stops the agent while it changes identity fields and restarts it
                    // only if it was enabled; if a remote call throws, the supervisor restarts it
                    // on its next pass since the enabled flag is unchanged.
                    var enrollmentWasRunning = _config.ServiceEnabled;
                    await StopAgentAsync();
                    using (var certificate = EndToEndIdentity.LoadOrCreate(WindowsControlProtocol.DataDirectory))
                    {
                        var enrollmentApi = new OneEnrollmentClient(request.OneUrl);
                        var certificateBytes = certificate.Export(X509ContentType.Cert);
                        TunnelEnrollmentSession session;
                        try
                        {
                            // The server receives the public key, a signature over the nonce and
                            // the base64 certificate, showing possession of the private key for
                            // this challenge.
                            session = await enrollmentApi.CompleteAsync(request.ChallengeId.Value, request.Nonce,
                                EndToEndIdentity.ExportPublicKeyPem(certificate), EndToEndIdentity.SignUtf8(certificate, request.Nonce),
                                Convert.ToBase64String(certificateBytes), token);
                        }
                        finally { CryptographicOperations.ZeroMemory(certificateBytes); }
                        _config.AuthorityPublicKeyPem = await enrollmentApi.GetSigningPublicKeyPemAsync(token);
                        _config.ProtocolVersion = 4;
                        _config.OneTunnelDeviceId = request.TunnelDeviceId;
                        _config.OneComputerId = null;
                        _config.PreferredMode = request.Mode;
                        _config.TunnelSessionToken = session.SessionToken;
                        _config.Save();
                    }
                    if (enrollmentWasRunning) StartAgent();
                    return Snapshot();
                case "unpair":
                    await StopAgentAsync();
                    // Clears every pairing and authority field and disables the service, keeping
                    // the identity and ports so the machine can pair again.
                    _config.TunnelSessionToken = null; _config.OneTunnelDeviceId = null; _config.OneComputerId = null; _config.AuthorityPublicKeyPem = null;
                    _config.AuthorityCapability = null; _config.AuthorityTargetTunnelDeviceId = null; _config.AuthorityTargetComputerId = null;
                    _config.PreferredMode = null; _config.LastTargetCode = null; _config.ServiceEnabled = false; _config.Save();
                    _status = new("stopped", "Pareamento removido localmente. Aguardando novo pareamento no Garrobex One.", _config.Identity?.DisplayCode, null, null);
                    return Snapshot();
                case "start":
                    // All input is validated before StopAgentAsync, so a bad request leaves a
                    // running agent untouched.
                    if (!_config.ServiceInitialized) return new(false, "Conclua a configuracao inicial.");
                    if (request.Mode is not ("server" or "client")) throw new ArgumentException("Escolha Servidor ou Cliente.");
                    ValidatePorts(request.LocalPort, request.RemotePort);
                    if (request.Mode == "client" && !DisplayCodeGenerator.IsValid(request.Target))
                        throw new ArgumentException("Informe o codigo do servidor no formato 000-000.");
                    await StopAgentAsync();
                    _config.PreferredMode = request.Mode; _config.LastTargetCode = request.Target; _config.LocalPostgresPort = request.LocalPort;
                    _config.RemotePostgresPort = request.RemotePort; _config.ServiceEnabled = true; _config.Save();
                    StartAgent();
                    return Snapshot();
                case "pause":
                    // Disabling is saved before stopping; the held lock keeps the supervisor out
                    // in between, and after release it sees the service disabled.
                    _config.ServiceEnabled = false; _config.Save(); await StopAgentAsync();
                    _status = new("stopped", "Pausado por voce. Use Iniciar para retomar.", _config.Identity?.DisplayCode, _config.LastTargetCode, null);
                    return Snapshot();
                case "approve":
                    // The entry is removed before the expiry check, so an expired request is
                    // discarded here and its waiter falls back to the two-minute timeout in
                    // AskAsync.
                    if (request.Id is not { } id || !_approvals.TryRemove(id, out var pending) || pending.View.Expires <= DateTimeOffset.UtcNow)
                        return new(false, "Pedido expirado. Solicite uma nova conexao.");
                    pending.Decision.TrySetResult(request.Allow);
                    return Snapshot();
                // Aliases are copied into a new dictionary so the response does not share the
                // configuration's map; with no identity the trusted list is empty.
                case "trusted": var trusted = Snapshot() with { PeerAliases = new Dictionary<Guid,string>(_config.PeerAliases) };
                    trusted.Trusted = _config.Identity == null ? [] : await new MachineApiClient(_config).ListTrustedAsync(token);
                    return trusted;
                case "rename":
                    if (request.Id is not { } peerId || _config.Identity == null) throw new ArgumentException("Selecione um computador autorizado.");
                    // An alias is stored only for a peer the server currently lists as trusted.
                    var allowed = await new MachineApiClient(_config).ListTrustedAsync(token);
                    if (!allowed.Any(peer => peer.MachineId == peerId)) throw new ArgumentException("Este computador nao possui acesso autorizado.");
                    _config.SetPeerAlias(peerId, request.Alias);
                    return Snapshot();
                // A missing id throws before any remote call.
                case "revoke": await new MachineApiClient(_config).RevokeTrustedAsync(request.Id ?? throw new ArgumentException("Selecione um computador."), token);
                    return Snapshot();
                default: return new(false, "Comando local nao permitido.");
            }
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Rejects ports outside the accepted ranges with an ArgumentException, which reaches the
    /// client as a failed response.
    /// </summary>
    static void ValidatePorts(int local, int remote)
    {
        if (local is < 1024 or > 65435 || remote is < 1 or > 65535) throw new ArgumentException("Porta invalida.");
    }

    void StartAgent()
    {
        // If StopAgentAsync gave up after its eight-second wait, starting throws until that run
        // ends.
        if (!_run.IsCompleted) throw new InvalidOperationException("O agente anterior ainda esta encerrando.");
        _runStop?.Dispose();
        // Linked to the service token, so stopping the service cancels the run as well as
        // StopAgentAsync does.
        _runStop = CancellationTokenSource.CreateLinkedTokenSource(_serviceToken);
        var stop = _runStop.Token;
        var agent = new TunnelAgent(_config, this);
        _agent = agent;
        // Client mode with a valid saved target connects out; anything else only accepts incoming
        // peers. Any failure other than cancellation sets an error status and completes the task,
        // so the supervisor restarts it while the service stays enabled.
        _run = Task.Run(async () =>
        {
            try
            {
                agent.StatusChanged += (_, e) => _status = e.Status;
                if (_config.PreferredMode == "client" && DisplayCodeGenerator.IsValid(_config.LastTargetCode))
                    await agent.ConnectAsync(_config.LastTargetCode!, stop);
                else
                    await agent.RunIncomingOnlyAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch { _status = new("error", "Agente interrompido. Use Iniciar para tentar novamente.", _config.Identity?.DisplayCode, null, null); }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Cancels the run, answers every pending approval with false so the agent is not left waiting
    /// on a prompt, then waits at most eight seconds; a timeout is swallowed, so the run may still
    /// be ending on return.
    /// </summary>
    async Task StopAgentAsync()
    {
        _runStop?.Cancel();
        foreach (var key in _approvals.Keys)
            if (_approvals.TryRemove(key, out var pending)) pending.Decision.TrySetResult(false);
        try { await _run.WaitAsync(TimeSpan.FromSeconds(8)); } catch (OperationCanceledException) { } catch (TimeoutException) { }
    }

    /// <summary>
    /// Both prompts expire two minutes after creation; the access prompt carries only the
    /// requesting code, the identity prompt both codes and fingerprints.
    /// </summary>
    public Task<bool> ConfirmAsync(string code, CancellationToken token) =>
        AskAsync(new(Guid.NewGuid(), "access", code, null, null, null, DateTimeOffset.UtcNow.AddMinutes(2)), token);
    public Task<bool> ConfirmPeerAsync(string local, string? localFingerprint, string peer, string? peerFingerprint, CancellationToken token) =>
        AskAsync(new(Guid.NewGuid(), "identity", peer, local, localFingerprint, peerFingerprint, DateTimeOffset.UtcNow.AddMinutes(2)), token);

    async Task<bool> AskAsync(PendingApproval view, CancellationToken token)
    {
        // With eight questions already waiting, a new one is denied at once.
        if (_approvals.Count >= 8) return false;
        // Continuations run asynchronously so completing the decision inside HandleAsync, which
        // holds the command lock, does not run agent code inline.
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _approvals[view.Id] = (view, decision);
        // A timeout counts as a denial while cancellation propagates to the agent; the finally
        // removes the entry however the wait ends.
        try { return await decision.Task.WaitAsync(TimeSpan.FromMinutes(2), token); }
        catch (TimeoutException) { return false; }
        finally { _approvals.TryRemove(view.Id, out _); }
    }
}
