/*
 * Runs the tunnel agent as a hosted background service: `ExecuteAsync` starts an incoming-only
 * agent from the injected config, with a deny-all authorization prompt and no output writer, until
 * the host stops it.
 */
using Microsoft.Extensions.Hosting;
using Garrobex.Tunnel.Agent.Core;

namespace Garrobex.Tunnel.Agent;

public sealed class AgentWorker : BackgroundService
{
    private readonly AgentConfig _config;

    public AgentWorker(AgentConfig config)
    {
        _config = config;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return new TunnelAgent(_config, new DenyAuthorizationPrompt(), null).RunIncomingOnlyAsync(stoppingToken);
    }
}
