/*
 * Command-line entry point for the tunnel agent, which dispatches on the first argument to one of
 * several commands sharing a single loaded `AgentConfig` and a `MachineApiClient` built from it.
 * Commands that change state edit that config object and then call `Save`. Every command reports
 * its outcome as an exit code: 0 on success or Ctrl+C, 1 when `Main` catches one of the listed
 * argument, format, state, HTTP or socket exceptions, and 2 for usage errors or a non-Windows
 * service attempt. Only `connect` and `headless` use the cancellation source, which is wired to
 * Ctrl+C.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Garrobex.Tunnel.Agent;
using Garrobex.Tunnel.Agent.Core;
using Garrobex.Tunnel.Core;

internal class Program
{
    internal static async Task<int> Main(string[] args)
    {
        // With no arguments, the usage text is printed, and the exit code is 0 because no error
        // string is passed.
        if (args.Length == 0) return Usage();
        var config = AgentConfig.Load();
        var api = new MachineApiClient(config);
        using var stop = new CancellationTokenSource();
        // This is a shared cursor for `NextValue` that starts at the command itself, so the first
        // `NextValue` call returns `args[1]`.
        var index = 0;
        try
        {
            switch (args[0])
            {
                case "status": await WriteStatusAsync(config, api); return 0;
                case "register":
                    // `register` is idempotent: a stored identity is never overwritten, so
                    // re-running it keeps the existing secret and display code.
                    if (config.Identity is { } existing)
                    {
                        Console.WriteLine($"Maquina ja registrada com o codigo {existing.DisplayCode}. A identidade existente foi preservada.");
                        return 0;
                    }
                    // The version falls back to an empty string when the assembly carries no
                    // version.
                    var request = new RegisterMachineRequest(Environment.MachineName, Environment.OSVersion.Platform.ToString(),
                        typeof(Program).Assembly.GetName().Version?.ToString() ?? "");
                    var registered = await api.RegisterAsync(request);
                    // The server-issued id, secret and display code are stored together with the
                    // name, platform and version sent in the request, and only then persisted.
                    config.Identity = new(registered.MachineId, registered.MachineSecret, registered.DisplayCode, request.Name, request.Platform, request.Version);
                    config.Save();
                    Console.WriteLine("Registrado. Codigo: " + registered.DisplayCode);
                    return 0;
                // The remaining arguments go to enrollment, and with none left, `ParseEnrollment`
                // rejects the empty set with an `ArgumentException`.
                case "enroll": await EnrollTunnelAsync(config, args[1..]); return 0;
                // The throw expression inside `??` turns a missing identity into an
                // `InvalidOperationException`, which the handler below maps to exit code 1.
                case "id": Console.WriteLine(config.Identity?.DisplayCode ?? throw new InvalidOperationException("Maquina nao registrada. Use register.")); return 0;
                case "connect" or "headless":
                    // A person is at the terminal: untrusted requests are asked there, and Ctrl+C ends the session.
                    var agent = new TunnelAgent(config, new ConsoleAuthorizationPrompt(), Console.Out);
                    // Setting `e.Cancel` keeps the process alive so the token can unwind the
                    // agent, and the resulting `OperationCanceledException` is then mapped to exit
                    // 0.
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
                    // `headless` takes no argument, while `connect` requires the target code in
                    // `args[1]` and otherwise throws "missing value".
                    await (args[0] == "headless" ? agent.RunIncomingOnlyAsync(stop.Token) : agent.ConnectAsync(NextValue(args, ref index, "connect"), stop.Token));
                    return 0;
                case "serve":
                    // The same config instance is registered as a singleton, which is how the
                    // `AgentWorker` constructor receives it.
                    await Host.CreateDefaultBuilder().ConfigureServices(services => services.AddSingleton(config).AddHostedService<AgentWorker>()).Build().RunAsync();
                    return 0;
                case "service":
                    // Exactly three arguments are accepted, for example `service --config-file
                    // C:\agent\config.json`, and a relative path is rejected.
                    if (args.Length != 3 || args[1] != "--config-file" || !Path.IsPathFullyQualified(args[2]))
                        throw new ArgumentException("Informe --config-file com um caminho absoluto.");
                    if (!OperatingSystem.IsWindows())
                    {
                        Console.Error.WriteLine("O comando service requer Windows.");
                        return 2;
                    }
                    // The worker loads its config with no argument, so the default path must point at the file first.
                    AgentConfig.DefaultPath = args[2];
                    await Host.CreateDefaultBuilder().UseWindowsService().ConfigureServices(services => services.AddHostedService<InstalledServiceWorker>()).Build().RunAsync();
                    return 0;
                case "trusted": await WriteTrustedAsync(api); return 0;
                case "revoke":
                    var machineId = NextValue(args, ref index, "revoke");
                    // A malformed GUID becomes an `ArgumentException`, so no server call is made
                    // and the exit code is 1.
                    await api.RevokeTrustedAsync(Guid.TryParse(machineId, out var id) ? id : throw new ArgumentException("MachineId invalido: " + machineId));
                    Console.WriteLine("Confianca revogada.");
                    return 0;
                case "audit": await WriteAuditAsync(api); return 0;
                case "config": return Configure(config, args[1..]);
                // Only the local copy is cleared here, and the server is not contacted, unlike
                // `self-revoke`.
                case "reset-identity":
                    config.Identity = null;
                    config.Save();
                    Console.WriteLine("Identidade local removida.");
                    return 0;
                case "self-revoke":
                    // The server revocation runs first, so if it throws, the local identity is
                    // left untouched and saved as before.
                    await api.RevokeSelfAsync();
                    config.Identity = null;
                    config.Save();
                    Console.WriteLine("Identidade revogada no servidor e removida localmente.");
                    return 0;
                default: return Usage("Comando desconhecido: " + args[0]);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return 0; }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or
            HttpRequestException or WebSocketException or SocketException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }
    /// <summary>
    /// Prints the local settings and, when an identity exists, queries the server for its online
    /// state; any failure of that query is reduced to a single unavailable line, so `status` still
    /// succeeds.
    /// </summary>
    internal static async Task WriteStatusAsync(AgentConfig config, MachineApiClient api)
    {
        if (config.Identity is null)
        {
            Console.WriteLine("Nao registrado.");
            Console.WriteLine("Servidor: " + config.ServerUrl);
            return;
        }

        Console.WriteLine("Codigo: " + config.Identity.DisplayCode);
        Console.WriteLine($"MachineId: {config.Identity.MachineId}");
        Console.WriteLine("Servidor: " + config.ServerUrl);
        Console.WriteLine($"PostgreSQL remoto: 127.0.0.1:{config.RemotePostgresPort}");
        Console.WriteLine($"PostgreSQL local: 127.0.0.1:{config.LocalPostgresPort}");

        try
        {
            var profile = await api.GetProfileAsync();
            // The null-conditional access prints empty values if the server returns no profile.
            Console.WriteLine($"Online no servidor: {profile?.Online}");
            Console.WriteLine($"Ultima visao: {profile?.LastSeen}");
        }
        catch
        {
            Console.WriteLine("Servidor: indisponivel ou identidade recusada.");
        }
    }

    internal static async Task WriteTrustedAsync(MachineApiClient api)
    {
        var machines = await api.ListTrustedAsync();
        if (machines.Count == 0)
        {
            Console.WriteLine("Nenhum computador confiavel.");
            return;
        }

        foreach (var machine in machines)
        {
            Console.WriteLine($"{machine.MachineId}  {machine.DisplayCode}  " +
                $"online={machine.Online}  nome={machine.Name}");
        }
    }

    internal static async Task WriteAuditAsync(MachineApiClient api)
    {
        // At most 100 audit entries are requested, and each is printed on one line with an ISO
        // 8601 timestamp.
        var events = await api.ListAuditAsync(100);
        foreach (var entry in events)
        {
            Console.WriteLine($"{entry.OccurredAt:O}  {entry.EventType}  " +
                $"actor={entry.ActorDisplayCode}  target={entry.TargetDisplayCode}  " +
                entry.Details);
        }
    }

    /// <summary>
    /// With no flags, this prints the current values; otherwise each flag consumes the following
    /// argument, and the config is saved only after every flag has been parsed.
    /// </summary>
    internal static int Configure(AgentConfig config, string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("server=" + config.ServerUrl);
            Console.WriteLine($"local-port={config.LocalPostgresPort}");
            Console.WriteLine($"remote-port={config.RemotePostgresPort}");
            return 0;
        }

        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--server":
                    config.ServerUrl = NextValue(args, ref index, "--server");
                    break;
                case "--local-port":
                    // `int.Parse` uses the current culture, and a non-numeric port throws
                    // `FormatException`, which `Main` reports with exit 1.
                    config.LocalPostgresPort = int.Parse(NextValue(args, ref index, "--local-port"));
                    break;
                case "--remote-port":
                    config.RemotePostgresPort = int.Parse(NextValue(args, ref index, "--remote-port"));
                    break;
                default:
                    // An unknown flag returns 2 before `Save`, so earlier flags in the same call,
                    // for example `--server X --bogus`, are discarded.
                    return Usage("Parametro desconhecido: " + args[index]);
            }
        }

        config.Save();
        Console.WriteLine("Configuracao salva.");
        return 0;
    }

    /// <summary>
    /// Advances the caller's index past the flag and returns its value: for `args` =
    /// ["connect","AB12"] and `index` 0, it returns "AB12" and leaves `index` at 1. When the flag
    /// is last, it throws instead.
    /// </summary>
    internal static string NextValue(string[] args, ref int index, string name)
    {
        if (index + 1 >= args.Length)
            throw new ArgumentException("Falta valor para " + name + ".");
        index++;
        return args[index];
    }

    /// <summary>
    /// Writes the error, if any, to stderr and the command list to stdout, returning 0 without an
    /// error and 2 with one.
    /// </summary>
    internal static int Usage(string? error = null)
    {
        if (!string.IsNullOrWhiteSpace(error))
            Console.Error.WriteLine(error);

        Console.WriteLine("Comandos:");
        Console.WriteLine("  status");
        Console.WriteLine("  register");
        Console.WriteLine("  enroll --one-url https://portal.example --device-id ID --challenge-id ID --nonce NONCE --role server|client");
        Console.WriteLine("  id");
        Console.WriteLine("  connect <codigo>");
        Console.WriteLine("  headless | serve");
        Console.WriteLine("  service --config-file <caminho absoluto> (Windows, identidade previamente autorizada)");
        Console.WriteLine("  trusted");
        Console.WriteLine("  revoke <machineId>");
        Console.WriteLine("  audit");
        Console.WriteLine("  config [--server URL] [--local-port PORTA] [--remote-port PORTA]");
        Console.WriteLine("  reset-identity");
        Console.WriteLine("  self-revoke");
        return string.IsNullOrWhiteSpace(error) ? 0 : 2;
    }

    /// <summary>
    /// Arguments are validated before the identity check, so malformed input is reported even on an
    /// unregistered machine.
    /// </summary>
    internal static async Task EnrollTunnelAsync(AgentConfig config, string[] args)
    {
        var (oneUrl, deviceId, challengeId, challengeNonce, requestedRole) = ParseEnrollment(args);
        if (config.Identity is null)
        {
            throw new InvalidOperationException("Registre a maquina no Tunnel antes do enrollment.");
        }

        // The end-to-end certificate is kept beside the loaded config file, or at a location
        // chosen by `LoadOrCreate` when the config was not loaded from a file.
        using var certificate = EndToEndIdentity.LoadOrCreate(config.LoadedPath is null ? null : Path.GetDirectoryName(config.LoadedPath));
        var enrollmentApi = new OneEnrollmentClient(oneUrl);
        // The DER export is only needed for the enrollment request, and the `finally` block zeroes
        // it whether the request succeeds or throws.
        var certificateBytes = certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert);
        TunnelEnrollmentSession session;
        try
        {
            // The nonce is signed with the certificate key, proving possession of the key whose
            // public PEM is sent alongside.
            session = await enrollmentApi.CompleteAsync(
                challengeId,
                challengeNonce,
                EndToEndIdentity.ExportPublicKeyPem(certificate),
                EndToEndIdentity.SignUtf8(certificate, challengeNonce),
                Convert.ToBase64String(certificateBytes));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(certificateBytes);
        }

        // The config is changed only after both server calls succeed, so a failure at either step
        // leaves the saved config unchanged.
        config.AuthorityPublicKeyPem = await enrollmentApi.GetSigningPublicKeyPemAsync();
        config.ProtocolVersion = 4;
        config.OneTunnelDeviceId = deviceId;
        // The computer id is cleared whenever a new device enrollment is stored.
        config.OneComputerId = null;
        config.PreferredMode = requestedRole;
        config.TunnelSessionToken = session.SessionToken;
        config.Save();
        Console.WriteLine($"Enrollment concluido. Dispositivo {deviceId}; papel {requestedRole}; sessao expira em {session.ExpiresAt:O}.");
    }

    /// <summary>
    /// Reads the arguments strictly as flag/value pairs, where a repeated flag keeps its last value
    /// and a flag without a value throws.
    /// </summary>
    internal static (string OneUrl, int DeviceId, int ChallengeId, string Nonce, string Role) ParseEnrollment(string[] args)
    {
        string? oneUrl = null;
        string? nonce = null;
        string? role = null;
        int? deviceId = null;
        int? challengeId = null;
        for (var index = 0; index < args.Length; index++)
        {
            var name = args[index];
            var value = NextValue(args, ref index, name);
            switch (name)
            {
                case "--one-url": oneUrl = value; break;
                case "--device-id": deviceId = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                case "--challenge-id": challengeId = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                case "--nonce": nonce = value; break;
                // The role is normalized, so " Server " is accepted as "server".
                case "--role": role = value.Trim().ToLowerInvariant(); break;
                default: throw new ArgumentException("Parametro desconhecido: " + name);
            }
        }

        // Zero or negative ids, a nonce longer than 512 characters and any role other than server
        // or client are all rejected together with one message.
        if (string.IsNullOrWhiteSpace(oneUrl) || !deviceId.HasValue || deviceId <= 0 ||
            !challengeId.HasValue || challengeId <= 0 || string.IsNullOrWhiteSpace(nonce) ||
            nonce.Length > 512 || role is not ("server" or "client"))
        {
            throw new ArgumentException("Informe --one-url, --device-id, --challenge-id, --nonce e --role server|client.");
        }
        return (oneUrl, deviceId.Value, challengeId.Value, nonce, role);
    }
}
