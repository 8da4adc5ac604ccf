/*
 * Round-trips WindowsControlProtocol frames through a memory stream, checks the AgentConfig URL
 * and alias rules, and checks the argument and platform guards of the service command.
 */
using Garrobex.Tunnel.Agent.Core;

public class ServiceTests : Harness
{
    [Fact]
    public async Task Control_frames_carry_an_initialize_request_and_leave_the_lease_byte()
    {
        var imported = new AgentConfig { ServerUrl = "http://127.0.0.1:1", LocalPostgresPort = 2000, Identity = new(Guid.NewGuid(), "s", "123-456", "n", "p", "v") };
        imported.PeerAliases[Guid.NewGuid()] = "caixa";
        using var pipe = new MemoryStream();
        // Two frames are written back to back, followed by one raw byte. Each read must consume
        // exactly its own frame.
        await WindowsControlProtocol.WriteAsync(pipe, new ControlRequest("initialize", Import: imported, Certificate: "AA=="), CancellationToken.None);
        await WindowsControlProtocol.WriteAsync(pipe, new ControlResponse(false, "recusado"), CancellationToken.None);
        pipe.WriteByte(1);
        pipe.Position = 0;
        var request = await WindowsControlProtocol.ReadAsync<ControlRequest>(pipe, CancellationToken.None);
        // Version comes back as 1 although the request never set it.
        Assert.Equal(("initialize", 1, "AA=="), (request.Command, request.Version, request.Certificate));
        Assert.Equal((imported.ServerUrl, 2000, imported.Identity), (request.Import!.ServerUrl, request.Import.LocalPostgresPort, request.Import.Identity));
        // The alias dictionary keyed by machine id survives serialization.
        Assert.Equal(imported.PeerAliases, request.Import.PeerAliases);
        var response = await WindowsControlProtocol.ReadAsync<ControlResponse>(pipe, CancellationToken.None);
        Assert.Equal((false, "recusado"), (response.Ok, response.Error));
        // The trailing byte can still be read, so ReadAsync does not read past the end of a frame.
        Assert.Equal(1, await pipe.ReadAsync(new byte[1]));
    }

    [Fact]
    public void Server_url_and_peer_alias_rules()
    {
        // Both a non-http scheme and a bare host without a scheme are rejected.
        foreach (var url in new[] { "ftp://x", "tunnel.example" })
            Assert.Throws<ArgumentException>(new AgentConfig { ServerUrl = url }.ValidateServerUrl);
        new AgentConfig { ServerUrl = "https://x" }.ValidateServerUrl();
        var peer = Guid.NewGuid();
        // SetPeerAlias writes to DefaultPath, so a fresh Load sees the trimmed alias.
        new AgentConfig().SetPeerAlias(peer, " Caixa 1 ");
        Assert.Equal("Caixa 1", AgentConfig.Load().PeerAliases[peer]);
        // A blank alias removes the entry instead of saving it.
        AgentConfig.Load().SetPeerAlias(peer, " ");
        Assert.Empty(AgentConfig.Load().PeerAliases);
    }

    [Fact]
    public async Task Service_needs_an_absolute_config_file_and_Windows()
    {
        // A relative path fails with 1. An absolute one passes that check and fails the platform
        // check with 2, so this test expects a non-Windows host.
        Assert.Equal((1, "Informe --config-file com um caminho absoluto.\n"), await RunAsync("service", "--config-file", "agent.json"));
        Assert.Equal((2, "O comando service requer Windows.\n"), await RunAsync("service", "--config-file", "/abs/agent.json"));
    }
}
