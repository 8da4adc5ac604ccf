/*
 * Registers a target in folder b, whose remote port is an echo listener, and a client in folder a,
 * and connects them through the stub server. The first test covers the authorization prompt,
 * parallel byte transport, update gating with TryBeginUpdate and EndUpdate, and that a trusted
 * peer is not asked again. The second runs the target as an AgentWorker and checks that an
 * untrusted client is denied. It then grants trust through an interactive run and checks that the
 * client gets in, that revoke shuts it out again, and that a target with no worker is reported
 * unknown or offline.
 */
using Garrobex.Tunnel.Agent;
using Garrobex.Tunnel.Agent.Core;

public class TunnelTests : Harness
{
    [Fact]
    public async Task Prompted_yes_carries_bytes_then_trusts_and_updates_wait_for_open_streams()
    {
        await StartServerAsync();
        var target = await RegisterAsync("b", StartEcho());
        var client = await RegisterAsync("a");
        var prompt = new Answer(true);
        using var stop = new CancellationTokenSource();
        var incoming = new TunnelAgent(target, prompt);
        await StartAsync(incoming, agent => agent.RunIncomingOnlyAsync(stop.Token), "online");
        using (var first = new CancellationTokenSource())
        {
            // This connection has its own token, so cancelling it closes the client's streams
            // while the target stays online under stop.
            await StartAsync(new TunnelAgent(client, prompt), agent => agent.ConnectAsync(target.Identity!.DisplayCode, first.Token), "connected");
            // Three 200,000-byte echoes run at the same time through the one local port.
            await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => EchoAsync(client.LocalPostgresPort, 200_000)));
            Assert.Equal([client.Identity!.DisplayCode], incoming.ActivePeerCodes);
            // An update cannot begin while a peer still has open streams.
            Assert.False(incoming.TryBeginUpdate());
            first.Cancel();
        }
        while (incoming.ActivePeerCodes.Length > 0) await Task.Delay(50);
        // Once this succeeds the update is in progress, and new connections are refused until
        // EndUpdate.
        Assert.True(incoming.TryBeginUpdate());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new TunnelAgent(client, prompt).ConnectAsync(target.Identity!.DisplayCode, stop.Token));
        Assert.StartsWith("Atualizacao em andamento", refused.Message);
        incoming.EndUpdate();
        using var second = new CancellationTokenSource();
        await StartAsync(new TunnelAgent(client, prompt), agent => agent.ConnectAsync(target.Identity!.DisplayCode, second.Token), "connected");
        await EchoAsync(client.LocalPostgresPort, 10);
        // The client connected twice but the prompt holds its code only once, so the second
        // connection needed no new confirmation.
        Assert.Equal([client.Identity!.DisplayCode], prompt.Asked);
        second.Cancel();
        stop.Cancel();
    }

    [Fact]
    public async Task Serve_lets_trusted_machines_in_and_refuses_untrusted_revoked_and_unknown_ones()
    {
        await StartServerAsync();
        var target = await RegisterAsync("b", StartEcho());
        var client = await RegisterAsync("a");
        var code = target.Identity!.DisplayCode;
        // AgentWorker takes no prompt, and the client is not trusted yet, so the first connect is
        // denied.
        var worker = new AgentWorker(target);
        await worker.StartAsync(CancellationToken.None);
        // The server must report the target online before the client tries its code.
        await OnlineAsync(target, true);
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => new TunnelAgent(client, new Answer(true)).ConnectAsync(code, CancellationToken.None));
        Assert.Equal($"Acesso negado por {code}.", denied.Message);
        await worker.StopAsync(CancellationToken.None);

        using (var once = new CancellationTokenSource())
        {
            // An interactive run answering yes is what makes the target trust the client.
            await StartAsync(new TunnelAgent(target, new Answer(true)), agent => agent.RunIncomingOnlyAsync(once.Token), "online");
            await StartAsync(new TunnelAgent(client, new Answer(true)), agent => agent.ConnectAsync(code, once.Token), "connected");
            once.Cancel();
        }
        // Waits until the server marks the target offline before a fresh worker takes over.
        await OnlineAsync(target, false);
        worker = new AgentWorker(target);
        await worker.StartAsync(CancellationToken.None);
        await OnlineAsync(target, true);
        using (var trusted = new CancellationTokenSource())
        {
            // The now trusted client gets in through the worker.
            await StartAsync(new TunnelAgent(client, new Answer(true)), agent => agent.ConnectAsync(code, trusted.Token), "connected");
            await EchoAsync(client.LocalPostgresPort, 1000);
            trusted.Cancel();
        }
        // Points DefaultPath at folder b so that revoke and audit run as the target.
        Use("b");
        Assert.Equal(0, (await RunAsync("revoke", client.Identity!.MachineId.ToString())).Code);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TunnelAgent(client, new Answer(true)).ConnectAsync(code, CancellationToken.None));
        Assert.Contains("  denied  actor=", (await RunAsync("audit")).Output);
        await worker.StopAsync(CancellationToken.None);
        // With the worker stopped, the server no longer knows the code.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => new TunnelAgent(client, new Answer(true)).ConnectAsync(code, CancellationToken.None));
        Assert.Equal($"Computador {code} desconhecido ou offline.", unknown.Message);
        // A code that does not match 000-000 is rejected locally with exit code 1.
        Assert.Equal((1, "Codigo invalido. Use o formato 000-000.\n"), await RunAsync("connect", "12-345"));
    }

    /// <summary>
    /// Polls every 50 ms until the server's Online flag matches. A null profile gives null, which
    /// equals neither value, so polling continues.
    /// </summary>
    static async Task OnlineAsync(AgentConfig config, bool online)
    {
        while ((await new MachineApiClient(config).GetProfileAsync())?.Online != online) await Task.Delay(50);
    }
}
