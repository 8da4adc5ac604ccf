/*
 * Tests the enroll command against the stub server and the protocol 4 session it sets up. Each
 * machine is first registered through the harness, then enrolled with fixed device, challenge and
 * role arguments, and its config is reloaded from disk. Enrolled configs drive TunnelAgent
 * instances whose Hello carries a session token and a device certificate; the server then sends a
 * challenge that the device must sign. The tests also check that a tampered token, a tampered
 * proof and bad enroll arguments are refused, and that refused arguments leave agent.json
 * unchanged.
 */
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Garrobex.Tunnel.Agent.Core;
using Garrobex.Tunnel.Protocol;

public class EnrollmentTests : Harness
{
    /// <summary>
    /// Registration has to come first because enroll fails without an identity. The machine letter
    /// goes into the nonce, so each machine sends a different one. The config is reloaded from the
    /// DefaultPath that RegisterAsync pointed at this machine's folder.
    /// </summary>
    async Task<AgentConfig> EnrollAsync(string machine, int remotePort = 5432)
    {
        await RegisterAsync(machine, remotePort);
        // The role is passed as " Server ". The expected output reads "papel server", so the
        // command trims and lowercases it before saving.
        var (code, output) = await RunAsync("enroll", "--one-url", Url, "--device-id", "7", "--challenge-id", "3", "--nonce", "n-" + machine, "--role", " Server ");
        Assert.Equal(0, code);
        Assert.StartsWith("Enrollment concluido. Dispositivo 7; papel server;", output);
        return AgentConfig.Load();
    }

    [Fact]
    public async Task Enrolled_machines_connect_on_protocol_4_with_fingerprints()
    {
        await StartServerAsync();
        var target = await EnrollAsync("b", StartEcho());
        var client = await EnrollAsync("a");
        // Enrollment saves protocol 4, device 7 from the arguments, and the preferred mode taken
        // from the normalised role.
        Assert.Equal((4, 7, "server"), (client.ProtocolVersion, client.OneTunnelDeviceId, client.PreferredMode));
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", client.AuthorityPublicKeyPem);
        var prompt = new Answer(true);
        using var stop = new CancellationTokenSource();
        // The target must report online before the client connects by display code.
        await StartAsync(new TunnelAgent(target, prompt), agent => agent.RunIncomingOnlyAsync(stop.Token), "online");
        await StartAsync(new TunnelAgent(client, prompt), agent => agent.ConnectAsync(target.Identity!.DisplayCode, stop.Token), "connected");
        await EchoAsync(client.LocalPostgresPort, 5000);
        // Loading folder a's identity gives the client's device certificate. The prompt list is
        // shared by both agents, so its single entry shows that only the peer check ran, and that
        // it received the client's fingerprint.
        using var certificate = EndToEndIdentity.LoadOrCreate(Path.Combine(Folder, "a"));
        Assert.Equal([EndToEndIdentity.Fingerprint(certificate)], prompt.Asked);
        stop.Cancel();
    }

    [Fact]
    public async Task Protocol_4_refuses_a_tampered_token_or_proof()
    {
        await StartServerAsync();
        var config = await EnrollAsync("a");
        var token = config.TunnelSessionToken!;
        // Only the first character of the token is changed, so the length stays the same; the
        // agent must still fail before going online.
        config.TunnelSessionToken = "x" + token[1..];
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new TunnelAgent(config, new Answer(true)).RunIncomingOnlyAsync(CancellationToken.None));
        Assert.Equal("Sessao de enrollment invalida.", refused.Message);

        // The same exchange is then driven by hand over a raw WebSocket with the original token,
        // so the run gets past the token check and reaches the device proof.
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(Url.Replace("http", "ws")), CancellationToken.None);
        var tunnel = new TunnelConnection(socket);
        using var certificate = EndToEndIdentity.LoadOrCreate(Path.Combine(Folder, "a"));
        await tunnel.SendAsync(new() { Type = TunnelMessageTypes.Hello, ProtocolVersion = 4, MachineId = config.Identity!.MachineId,
            MachineSecret = config.Identity.MachineSecret, SessionToken = token, DeviceCertificate = Convert.ToBase64String(certificate.Export(X509ContentType.Cert)) });
        var challenge = await tunnel.ReceiveAsync();
        Assert.Equal(TunnelMessageTypes.DeviceChallenge, challenge!.Type);
        // The signature is made with the right certificate but over the challenge with "!"
        // appended, so only the signed text is wrong.
        await tunnel.SendAsync(new() { Type = TunnelMessageTypes.DeviceProof, Signature = EndToEndIdentity.SignUtf8(certificate, challenge.Challenge + "!") });
        Assert.Equal("Prova do dispositivo invalida.", (await tunnel.ReceiveAsync())!.Message);
    }

    [Fact]
    public async Task Enrollment_argument_errors_and_refusals_leave_the_config_as_it_was()
    {
        await StartServerAsync();
        // The last element is the role value; the calls below slice it off or replace it.
        string[] valid = ["enroll", "--one-url", Url, "--device-id", "7", "--challenge-id", "3", "--nonce", "n", "--role", "client"];
        Assert.Equal((1, "Registre a maquina no Tunnel antes do enrollment.\n"), await RunAsync(valid));
        await RegisterAsync("a");
        // Snapshot taken after registration; every refused enroll below must leave the file
        // identical to it.
        var before = File.ReadAllText(AgentConfig.DefaultPath);
        // Replaces "client" with "admin", a role outside server|client.
        Assert.Equal((1, "Informe --one-url, --device-id, --challenge-id, --nonce e --role server|client.\n"), await RunAsync([.. valid[..^1], "admin"]));
        // Dropping the value leaves --role as the last argument.
        Assert.Equal((1, "Falta valor para --role.\n"), await RunAsync(valid[..^1]));
        Assert.Equal((1, "Parametro desconhecido: --x\n"), await RunAsync([.. valid, "--x", "1"]));
        // Replaces only the URL at index 2 with a path the stub answers with 404.
        Assert.Equal((1, "Portal recusou o enrollment (404).\n"), await RunAsync([.. valid[..2], Url + "/nada", .. valid[3..]]));
        Assert.Equal(before, File.ReadAllText(AgentConfig.DefaultPath));
    }
}
