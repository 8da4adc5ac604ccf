namespace Garrobex.Tunnel.Agent.Core;

/// <summary>
/// Asked when a machine that this one does not trust yet requests a connection.
/// </summary>
public interface IAuthorizationPrompt
{
    Task<bool> ConfirmAsync(string code, CancellationToken token);
    Task<bool> ConfirmPeerAsync(string local, string? localFingerprint, string peer, string? peerFingerprint, CancellationToken token);
}

/// <summary>
/// For a host with nobody to ask: every request from an untrusted machine is refused.
/// </summary>
public sealed class DenyAuthorizationPrompt : IAuthorizationPrompt
{
    public Task<bool> ConfirmAsync(string code, CancellationToken token) => Task.FromResult(false);
    public Task<bool> ConfirmPeerAsync(string local, string? localFingerprint, string peer, string? peerFingerprint, CancellationToken token) =>
        Task.FromResult(false);
}

/// <summary>
/// Asks the person at the terminal, one request at a time; only "s" or "sim" allows.
/// </summary>
public sealed class ConsoleAuthorizationPrompt : IAuthorizationPrompt
{
    readonly SemaphoreSlim _console = new(1, 1);

    public Task<bool> ConfirmAsync(string code, CancellationToken token) =>
        AskAsync($"O computador {code} pede acesso ao seu PostgreSQL. Permitir? (s/N) ", token);

    public Task<bool> ConfirmPeerAsync(string local, string? localFingerprint, string peer, string? peerFingerprint, CancellationToken token) =>
        AskAsync($"O computador {peer} pede acesso ao seu PostgreSQL ({local}).{Environment.NewLine}" +
            $"Impressao digital deste computador: {localFingerprint}{Environment.NewLine}" +
            $"Impressao digital de {peer}: {peerFingerprint}{Environment.NewLine}Permitir? (s/N) ", token);

    async Task<bool> AskAsync(string question, CancellationToken token)
    {
        await _console.WaitAsync(token);
        try
        {
            Console.Write(question);
            var answer = await Task.Run(Console.ReadLine, CancellationToken.None).WaitAsync(token);
            return answer?.Trim().ToLowerInvariant() is "s" or "sim";
        }
        finally { _console.Release(); }
    }
}
