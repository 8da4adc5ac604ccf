// Stand-in for the tunnel server and the enrollment portal, which are not part of this code and
// can't be had here: one ASP.NET Core program that keeps everything in memory and is lost when it
// stops. Start: dotnet run --project stubs -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garrobex.Tunnel.Core;
using Garrobex.Tunnel.Protocol;
using static Garrobex.Tunnel.Protocol.TunnelMessageTypes;

namespace Garrobex.Tunnel.Stubs;

sealed record Machine(Guid Id, string Secret, string Code, RegisterMachineRequest Info, DateTimeOffset CreatedAt)
{
    public DateTimeOffset? LastSeen;
    public Session? Session;
}

sealed record Session(Machine Machine, TunnelConnection Tunnel, WebSocket Socket, string? Fingerprint);

sealed record Link(Session Source, Session Target)
{
    public bool Connected;
}

record EnrollmentRequest(string Nonce, string PublicKeyPem, string Signature, string Certificate);

public static class StubServer
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var gate = new Lock();
        var machines = new Dictionary<Guid, Machine>();
        var trust = new Dictionary<(Guid Truster, Guid Trusted), DateTimeOffset>();
        var audit = new List<(Guid Actor, Guid? Target, AuditEventResponse Event)>();
        var links = new ConcurrentDictionary<Guid, Link>();
        var portalKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        void Audit(Machine actor, Machine? target, string type, string? details = null) =>
            audit.Add((actor.Id, target?.Id, new(DateTimeOffset.UtcNow, type, actor.Code, target?.Code, details)));

        IResult Authorized(HttpContext context, Func<Machine, IResult> action)
        {
            lock (gate)
            {
                if (!AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var header) || header.Scheme != "Basic")
                    return Results.Unauthorized();
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
                return Guid.TryParse(credentials[0], out var id) && machines.TryGetValue(id, out var machine) &&
                    credentials.Length == 2 && machine.Secret == credentials[1] ? action(machine) : Results.Unauthorized();
            }
        }

        app.MapPost("/api/machines/register", (RegisterMachineRequest request) =>
        {
            lock (gate)
            {
                string code;
                do code = DisplayCodeGenerator.NewCode(); while (machines.Values.Any(machine => machine.Code == code));
                var machine = new Machine(Guid.NewGuid(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), code, request, DateTimeOffset.UtcNow);
                machines[machine.Id] = machine;
                Audit(machine, null, "register", request.Name);
                return new RegisterMachineResponse(machine.Id, machine.Secret, code);
            }
        });
        app.MapGet("/api/machines/me", (HttpContext context) => Authorized(context, machine => Results.Ok(new MachineProfileResponse(machine.Id,
            machine.Code, machine.Info.Name, machine.Info.Platform, machine.Info.Version, machine.CreatedAt, machine.LastSeen, machine.Session is not null))));
        app.MapGet("/api/machines/me/trusted", (HttpContext context) => Authorized(context, machine => Results.Ok(trust
            .Where(entry => entry.Key.Truster == machine.Id && machines.ContainsKey(entry.Key.Trusted))
            .Select(entry => (Peer: machines[entry.Key.Trusted], TrustedAt: entry.Value))
            .Select(entry => new TrustedMachineResponse(entry.Peer.Id, entry.Peer.Code, entry.Peer.Info.Name, entry.Peer.Info.Platform,
                entry.TrustedAt, entry.Peer.Session is not null, entry.Peer.LastSeen)).ToList())));
        app.MapDelete("/api/machines/me/trusted/{id:guid}", (HttpContext context, Guid id) => Authorized(context, machine =>
        {
            if (!trust.Remove((machine.Id, id))) return Results.NotFound();
            Audit(machine, machines.GetValueOrDefault(id), "revoked", "confianca revogada");
            return Results.Ok();
        }));
        app.MapGet("/api/machines/me/audit", (HttpContext context, int limit) => Authorized(context, machine => Results.Ok(audit
            .Where(entry => entry.Actor == machine.Id || entry.Target == machine.Id).Reverse().Take(limit).Select(entry => entry.Event).ToList())));
        app.MapDelete("/api/machines/me", (HttpContext context) => Authorized(context, machine =>
        {
            machines.Remove(machine.Id);
            foreach (var key in trust.Keys.Where(key => key.Truster == machine.Id || key.Trusted == machine.Id).ToList()) trust.Remove(key);
            Audit(machine, null, "revoked", "identidade revogada pela propria maquina");
            machine.Session?.Socket.Abort();
            return Results.Ok();
        }));

        // The enrollment portal: any positive challenge id is taken; the session token is the
        // certificate's fingerprint and expiry, signed with the portal's key.
        app.MapPost("/api/tunnel/enrollments/{id:int:min(1)}/complete", (int id, EnrollmentRequest request) =>
        {
            try
            {
                using var key = ECDsa.Create();
                key.ImportFromPem(request.PublicKeyPem);
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(request.Certificate));
                if (!key.VerifyData(Encoding.UTF8.GetBytes(request.Nonce), Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256) ||
                    !certificate.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                    return Results.BadRequest("Assinatura ou certificado invalido.");
                var expires = DateTimeOffset.UtcNow.AddDays(30);
                var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Fingerprint(certificate)}|{expires.ToUnixTimeSeconds()}"));
                var signature = Convert.ToBase64String(portalKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
                return Results.Ok(new { SessionToken = payload + "." + signature, ExpiresAt = expires });
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or CryptographicException)
            {
                return Results.BadRequest("Assinatura ou certificado invalido.");
            }
        });
        app.MapGet("/api/tunnel/signing-key", () => portalKey.ExportSubjectPublicKeyInfoPem());

        bool TokenFits(string? token, string fingerprint)
        {
            if (token?.Split('.') is not [var payload, var signature]) return false;
            if (!portalKey.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256)) return false;
            var fields = Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Split('|');
            return fields[0] == fingerprint && DateTimeOffset.FromUnixTimeSeconds(long.Parse(fields[1])) > DateTimeOffset.UtcNow;
        }

        async Task<Session?> HelloAsync(TunnelConnection tunnel, WebSocket socket, CancellationToken token)
        {
            var hello = await tunnel.ReceiveAsync(token);
            Machine? machine;
            lock (gate)
                machine = hello?.Type == Hello && hello.MachineId is { } id && machines.TryGetValue(id, out var found) &&
                    found.Secret == hello.MachineSecret ? found : null;
            string? fingerprint = null, error = machine is null ? "Identidade recusada." : null;
            if (machine is not null && hello!.ProtocolVersion >= 4)
            {
                try
                {
                    // Protocol 4: the portal must have issued the token for this certificate, and the
                    // agent must prove it holds the certificate's key.
                    using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(hello.DeviceCertificate ?? ""));
                    using var key = certificate.GetECDsaPublicKey();
                    fingerprint = Fingerprint(certificate);
                    var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                    if (key is null || !TokenFits(hello.SessionToken, fingerprint)) error = "Sessao de enrollment invalida.";
                    else
                    {
                        await tunnel.SendAsync(new() { Type = DeviceChallenge, Challenge = challenge }, token);
                        var proof = await tunnel.ReceiveAsync(token);
                        if (proof?.Type != DeviceProof || !key.VerifyData(Encoding.UTF8.GetBytes(challenge),
                            Convert.FromBase64String(proof.Signature ?? ""), HashAlgorithmName.SHA256))
                            error = "Prova do dispositivo invalida.";
                    }
                }
                catch (Exception exception) when (exception is FormatException or CryptographicException)
                {
                    error = "Certificado do dispositivo invalido.";
                }
            }
            if (error is not null)
            {
                await tunnel.SendAsync(new() { Type = Error, ErrorCode = "HELLO_REFUSED", Message = error }, token);
                return null;
            }
            var session = new Session(machine!, tunnel, socket, fingerprint);
            lock (gate) (machine!.Session, machine.LastSeen) = (session, DateTimeOffset.UtcNow);
            await tunnel.SendAsync(new() { Type = HelloOk, DisplayCode = machine.Code }, token);
            return session;
        }

        // A peer that went away must not end the session of the one that wrote to it.
        async Task SendAsync(Session to, TunnelMessage message)
        {
            try { await to.Tunnel.SendAsync(message); }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException) { }
        }

        async Task RelayAsync(Session from, TunnelMessage message)
        {
            if (message.Type == ConnectRequest && message.RequestId is { } requested)
            {
                Session? target;
                bool trusted;
                lock (gate)
                {
                    target = machines.Values.FirstOrDefault(machine => machine.Code == message.TargetCode)?.Session;
                    trusted = target is not null && trust.ContainsKey((target.Machine.Id, from.Machine.Id));
                }
                if (target is null || target == from || !links.TryAdd(requested, new(from, target)))
                {
                    await SendAsync(from, new() { Type = Error, RequestId = requested, ErrorCode = "UNAVAILABLE",
                        Message = $"Computador {message.TargetCode} desconhecido ou offline." });
                    return;
                }
                await SendAsync(target, new() { Type = ConnectRequest, RequestId = requested, SourceCode = from.Machine.Code,
                    MachineId = from.Machine.Id, Trust = trusted, DeviceFingerprint = from.Fingerprint });
                return;
            }
            if (message.RequestId is not { } id || !links.TryGetValue(id, out var link)) return;
            var answering = from == link.Target && !link.Connected;
            switch (message.Type)
            {
                case AuthorizationRequired when answering:
                    await SendAsync(link.Source, message);
                    break;
                case Allow when answering:
                    lock (gate)
                    {
                        link.Connected = true;
                        if (message.Trust) trust[(link.Target.Machine.Id, link.Source.Machine.Id)] = DateTimeOffset.UtcNow;
                        Audit(link.Source.Machine, link.Target.Machine, "allowed", message.Trust ? "confianca registrada" : null);
                    }
                    await SendAsync(link.Source, new() { Type = Connected, RequestId = id, DisplayCode = link.Target.Machine.Code });
                    await SendAsync(link.Target, new() { Type = Connected, RequestId = id, DisplayCode = link.Source.Machine.Code });
                    break;
                case Error when answering:
                    links.TryRemove(id, out _);
                    lock (gate) Audit(link.Source.Machine, link.Target.Machine, "denied", message.ErrorCode);
                    await SendAsync(link.Source, message);
                    break;
                case OpenStream or Data or CloseStream when link.Connected:
                    await SendAsync(from == link.Source ? link.Target : link.Source, message);
                    break;
            }
        }

        app.UseWebSockets();
        app.Map("/", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var tunnel = new TunnelConnection(socket);
            Session? session = null;
            try
            {
                session = await HelloAsync(tunnel, socket, context.RequestAborted);
                while (session is not null && await tunnel.ReceiveAsync(context.RequestAborted) is { } message)
                    await RelayAsync(session, message);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
            if (session is null) return;
            lock (gate)
            {
                if (session.Machine.Session == session) session.Machine.Session = null;
                session.Machine.LastSeen = DateTimeOffset.UtcNow;
            }
            foreach (var (id, link) in links.Where(entry => entry.Value.Source == session || entry.Value.Target == session))
                if (links.TryRemove(id, out _))
                    await SendAsync(link.Source == session ? link.Target : link.Source, new() { Type = Error, RequestId = id,
                        ErrorCode = "PEER_GONE", Message = "O outro computador desconectou." });
        });
        return app;
    }

    static string Fingerprint(X509Certificate2 certificate) => Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));
}
