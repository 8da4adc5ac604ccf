/*
 * Talks to the enrollment portal under url/api/tunnel/. CompleteAsync posts the nonce with the
 * device's PEM public key, signature and certificate, and returns the session token and its
 * expiry. GetSigningPublicKeyPemAsync fetches the portal's key. Both pass the response through
 * Checked, which throws before any body is read when the status is not a success.
 */
using System.Net.Http.Json;

namespace Garrobex.Tunnel.Agent.Core;

public sealed record TunnelEnrollmentSession(string SessionToken, DateTimeOffset ExpiresAt);

/// <summary>
/// The enrollment portal: completes a device enrollment with the signed nonce and serves the
/// portal's signing key.
/// </summary>
public sealed class OneEnrollmentClient(string url)
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    readonly string _url = url.TrimEnd('/') + "/api/tunnel/";

    public async Task<TunnelEnrollmentSession> CompleteAsync(int challengeId, string nonce, string publicKeyPem, string signature,
        string certificate, CancellationToken token = default)
    {
        // PostAsJsonAsync uses the web defaults, so the anonymous object goes out with camelCase
        // names such as "nonce" and "publicKeyPem".
        using var response = await Http.PostAsJsonAsync(_url + $"enrollments/{challengeId}/complete",
            new { Nonce = nonce, PublicKeyPem = publicKeyPem, Signature = signature, Certificate = certificate }, token);
        // Reading also uses the web defaults, which match property names case-insensitively, so
        // "sessionToken" and "expiresAt" fill the record.
        return (await Checked(response).Content.ReadFromJsonAsync<TunnelEnrollmentSession>(token))!;
    }

    public async Task<string> GetSigningPublicKeyPemAsync(CancellationToken token = default)
    {
        using var response = await Http.GetAsync(_url + "signing-key", token);
        // The body is returned as raw text, without any JSON decoding.
        return await Checked(response).Content.ReadAsStringAsync(token);
    }

    static HttpResponseMessage Checked(HttpResponseMessage response) => response.IsSuccessStatusCode ? response :
        throw new HttpRequestException($"Portal recusou o enrollment ({(int)response.StatusCode}).", null, response.StatusCode);
}
