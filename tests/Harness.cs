using System.Net;
using System.Net.Sockets;
using Garrobex.Tunnel.Agent.Core;
using Garrobex.Tunnel.Stubs;
using Microsoft.AspNetCore.Builder;

// Program, the console and AgentConfig.DefaultPath are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own config folder and, when it asks, its own stand-in server on a free
/// loopback port.
/// </summary>
public abstract class Harness : IAsyncLifetime
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("agent-tests").FullName;
    protected WebApplication? Server;
    protected string Url = "";

    public Harness() => Use("a");

    protected void Use(string machine) => AgentConfig.DefaultPath = Path.Combine(Folder, machine, "agent.json");

    protected async Task StartServerAsync()
    {
        Server = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await Server.StartAsync();
        Url = Server.Urls.First();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (Server is not null) await Server.DisposeAsync();
        Directory.Delete(Folder, true);
    }

    protected static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var text = new StringWriter();
        Console.SetOut(text);
        Console.SetError(text);
        try { return (await Program.Main(args), text.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    /// <summary>
    /// Registers a machine in its own folder through Program, as a user would, and loads its config.
    /// </summary>
    protected async Task<AgentConfig> RegisterAsync(string machine, int remotePort = 5432)
    {
        Use(machine);
        await RunAsync("config", "--server", Url, "--local-port", FreePort().ToString(), "--remote-port", remotePort.ToString());
        Assert.Equal(0, (await RunAsync("register")).Code);
        return AgentConfig.Load();
    }

    /// <summary>
    /// Runs an agent until it reports the given state; a run that fails first throws its error.
    /// </summary>
    protected static async Task<Task> StartAsync(TunnelAgent agent, Func<TunnelAgent, Task> run, string state)
    {
        var reached = new TaskCompletionSource();
        agent.StatusChanged += (_, e) => { if (e.Status.State == state) reached.TrySetResult(); };
        var running = run(agent);
        await Task.WhenAny(reached.Task, running).WaitAsync(TimeSpan.FromSeconds(30));
        if (running.IsCompleted) await running;
        return running;
    }

    /// <summary>
    /// Sends random bytes through the local port and checks that the echo brings them back.
    /// </summary>
    protected static async Task EchoAsync(int port, int size)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var sent = System.Security.Cryptography.RandomNumberGenerator.GetBytes(size);
        var writing = client.GetStream().WriteAsync(sent).AsTask();
        var received = new byte[size];
        await client.GetStream().ReadExactlyAsync(received).AsTask().WaitAsync(TimeSpan.FromSeconds(30));
        await writing;
        Assert.Equal(sent, received);
    }

    protected sealed class Answer(bool allow) : IAuthorizationPrompt
    {
        public readonly List<string?> Asked = [];
        public Task<bool> ConfirmAsync(string code, CancellationToken token) { Asked.Add(code); return Task.FromResult(allow); }
        public Task<bool> ConfirmPeerAsync(string local, string? localFingerprint, string peer, string? peerFingerprint, CancellationToken token)
        {
            Asked.Add(peerFingerprint);
            return Task.FromResult(allow);
        }
    }

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Stands in for PostgreSQL: every connection gets back what it sends.
    /// </summary>
    protected static int StartEcho()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = client.GetStream().CopyToAsync(client.GetStream());
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
