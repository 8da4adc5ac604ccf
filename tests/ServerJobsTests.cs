/*
 * Registers a machine with the stub server and runs the commands that talk to it: register, id,
 * status, trusted, revoke, audit, self-revoke and reset-identity. Expected text is matched exactly
 * where the output is fixed.
 */
using Garrobex.Tunnel.Agent.Core;

public class ServerJobsTests : Harness
{
    [Fact]
    public async Task Register_keeps_the_identity_and_status_asks_the_server()
    {
        await StartServerAsync();
        var code = (await RegisterAsync("a")).Identity!.DisplayCode;
        // A second register keeps the saved identity and reports the same code.
        Assert.Equal((0, $"Maquina ja registrada com o codigo {code}. A identidade existente foi preservada.\n"), await RunAsync("register"));
        Assert.Equal((0, code + "\n"), await RunAsync("id"));
        var status = (await RunAsync("status")).Output;
        Assert.Contains($"Codigo: {code}\n", status);
        Assert.Contains("Online no servidor: False\n", status);
        // With the server stopped, status still prints its local lines and ends with the
        // unavailable line.
        await Server!.StopAsync();
        Assert.EndsWith("Servidor: indisponivel ou identidade recusada.\n", (await RunAsync("status")).Output);
    }

    [Fact]
    public async Task Trusted_revoke_and_audit()
    {
        await StartServerAsync();
        await RegisterAsync("a");
        Assert.Equal((0, "Nenhum computador confiavel.\n"), await RunAsync("trusted"));
        Assert.Equal((1, "MachineId invalido: xyz\n"), await RunAsync("revoke", "xyz"));
        // A well-formed but unknown id reaches the server, and its 404 is reported with exit code
        // 1.
        Assert.Equal((1, "Servidor recusou o pedido (404).\n"), await RunAsync("revoke", Guid.NewGuid().ToString()));
        // The audit log already holds the registration event.
        Assert.Contains("  register  actor=", (await RunAsync("audit")).Output);
    }

    [Fact]
    public async Task Self_revoke_refuses_the_old_secret_and_reset_forgets_the_identity()
    {
        await StartServerAsync();
        var old = await RegisterAsync("a");
        Assert.Equal(0, (await RunAsync("self-revoke")).Code);
        Assert.Equal(1, (await RunAsync("id")).Code);
        // The server now rejects the old secret, so a client built from the pre-revoke config
        // throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => new MachineApiClient(old).GetProfileAsync());
        // A fresh registration is made so that reset-identity has a saved identity to forget.
        await RegisterAsync("a");
        Assert.Equal(0, (await RunAsync("reset-identity")).Code);
        Assert.Equal((1, "Maquina nao registrada. Use register.\n"), await RunAsync("trusted"));
    }
}
