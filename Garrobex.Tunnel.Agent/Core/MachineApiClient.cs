/*
 * Calls the tunnel server's machine API under ServerUrl/api/machines/. RegisterAsync posts without
 * credentials and returns the new identity. Every other call goes through Request, which requires
 * config.Identity and adds Basic credentials built from it. All responses pass through ReadAsync,
 * which disposes them and throws HttpRequestException with the status for any non-success answer.
 * The config is read on every call, so a change to ServerUrl or Identity applies to the next
 * request.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Garrobex.Tunnel.Core;

namespace Garrobex.Tunnel.Agent.Core;

/// <summary>
/// The tunnel server's HTTP API under ServerUrl; every call but register authenticates with the
/// identity's MachineId and MachineSecret as basic credentials.
/// </summary>
public sealed class MachineApiClient(AgentConfig config)
{
    /// <summary>
    /// Shared by every instance, with a 30-second limit per request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<RegisterMachineResponse> RegisterAsync(RegisterMachineRequest request, CancellationToken token = default)
    {
        config.ValidateServerUrl();
        // The null-forgiving operator assumes a body; a body that is JSON null still yields null
        // here.
        return (await ReadAsync<RegisterMachineResponse>(await Http.PostAsJsonAsync(Url("register"), request, token), token))!;
    }

    public Task<MachineProfileResponse?> GetProfileAsync(CancellationToken token = default) => GetAsync<MachineProfileResponse>("me", token);

    /// <summary>
    /// A null body gives an empty list rather than null; the audit list below is handled the same
    /// way.
    /// </summary>
    public async Task<IReadOnlyList<TrustedMachineResponse>> ListTrustedAsync(CancellationToken token = default) =>
        await GetAsync<List<TrustedMachineResponse>>("me/trusted", token) ?? [];

    public async Task<IReadOnlyList<AuditEventResponse>> ListAuditAsync(int limit, CancellationToken token = default) =>
        await GetAsync<List<AuditEventResponse>>($"me/audit?limit={limit}", token) ?? [];

    public Task RevokeTrustedAsync(Guid machineId, CancellationToken token = default) => SendAsync(HttpMethod.Delete, $"me/trusted/{machineId}", token);

    public Task RevokeSelfAsync(CancellationToken token = default) => SendAsync(HttpMethod.Delete, "me", token);

    string Url(string path) => config.ServerUrl.TrimEnd('/') + "/api/machines/" + path;

    async Task<T?> GetAsync<T>(string path, CancellationToken token) => await ReadAsync<T>(await Http.SendAsync(Request(HttpMethod.Get, path), token), token);

    /// <summary>
    /// Passing null to ReadAsync skips the body. The caller's token still cancels the send itself.
    /// </summary>
    async Task SendAsync(HttpMethod method, string path, CancellationToken token) => await ReadAsync<object>(await Http.SendAsync(Request(method, path), token), null);

    HttpRequestMessage Request(HttpMethod method, string path)
    {
        var identity = config.Identity ?? throw new InvalidOperationException("Maquina nao registrada. Use register.");
        config.ValidateServerUrl();
        // The MachineId and MachineSecret are joined by a colon, encoded as UTF-8 and then as
        // Base64, the usual Basic form.
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{identity.MachineId}:{identity.MachineSecret}"));
        return new(method, Url(path)) { Headers = { Authorization = new AuthenticationHeaderValue("Basic", credentials) } };
    }

    /// <summary>
    /// A null token only checks the status, for calls whose answer carries no body.
    /// </summary>
    static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken? token)
    {
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Servidor recusou o pedido ({(int)response.StatusCode}).", null, response.StatusCode);
            // With a token, the JSON body is read; without one, default is returned and the body
            // is never touched.
            return token is { } t ? await response.Content.ReadFromJsonAsync<T>(t) : default;
        }
    }
}
