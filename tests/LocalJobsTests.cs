/*
 * Checks the commands that need no server (config, id, status, no command, an unknown command),
 * each run through Program.Main with its console output captured.
 */
using Garrobex.Tunnel.Agent.Core;

public class LocalJobsTests : Harness
{
    [Fact]
    public async Task Config_shows_saves_and_refuses_unknown_flags()
    {
        // With no saved file, config prints the defaults.
        Assert.Equal((0, "server=https://tunnel.example\nlocal-port=15432\nremote-port=5432\n"), await RunAsync("config"));
        // When --local-port is repeated, the last value (2001) is the one saved.
        Assert.Equal(0, (await RunAsync("config", "--server", "http://127.0.0.1:9", "--local-port", "2000", "--local-port", "2001")).Code);
        // An unknown flag rejects the whole command with code 2, so the earlier --remote-port 7 is
        // not saved either.
        var (code, output) = await RunAsync("config", "--remote-port", "7", "--nada");
        Assert.Equal(2, code);
        Assert.Contains("Parametro desconhecido: --nada", output);
        var saved = AgentConfig.Load();
        Assert.Equal(("http://127.0.0.1:9", 2001, 5432), (saved.ServerUrl, saved.LocalPostgresPort, saved.RemotePostgresPort));
        // A port that is not a number exits with 1.
        Assert.Equal(1, (await RunAsync("config", "--local-port", "x")).Code);
    }

    [Fact]
    public async Task Id_status_and_usage_without_identity()
    {
        Assert.Equal((1, "Maquina nao registrada. Use register.\n"), await RunAsync("id"));
        Assert.Equal((0, "Nao registrado.\nServidor: https://tunnel.example\n"), await RunAsync("status"));
        Assert.Equal(0, (await RunAsync()).Code);
        var (code, output) = await RunAsync("voar");
        Assert.Equal(2, code);
        Assert.StartsWith("Comando desconhecido: voar\nComandos:", output);
        // None of these commands creates agent.json.
        Assert.False(File.Exists(AgentConfig.DefaultPath));
    }
}
