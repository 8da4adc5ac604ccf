/*
 * Keeps the agent's settings and identity in a single JSON file. Load reads DefaultPath into an
 * instance, or returns the defaults when the file is absent, and records the path in LoadedPath.
 * Save writes back to that path, or to DefaultPath for an instance that was never loaded, and
 * creates the folder first. MachineApiClient and TunnelAgent call ValidateServerUrl before they
 * use ServerUrl, and SetPeerAlias rewrites the whole file on every call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Garrobex.Tunnel.Core;

namespace Garrobex.Tunnel.Agent.Core;

/// <summary>
/// The agent's settings and identity, kept as one JSON file.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>
    /// The service points this at its --config-file before the host starts.
    /// </summary>
    public static string DefaultPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "GarrobexTunnel", "agent.json");

    /// <summary>
    /// Only Save uses these options. Load deserializes with the defaults, and the two still match
    /// because both use the property names as written, compared case-sensitively.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string ServerUrl { get; set; } = "https://tunnel.example";
    public int LocalPostgresPort { get; set; } = 15432;
    public int RemotePostgresPort { get; set; } = 5432;
    public MachineIdentity? Identity { get; set; }
    public int ProtocolVersion { get; set; } = 3;
    public int? OneTunnelDeviceId { get; set; }
    public int? OneComputerId { get; set; }
    public string? PreferredMode { get; set; }
    public string? TunnelSessionToken { get; set; }
    public string? AuthorityPublicKeyPem { get; set; }
    public string? AuthorityCapability { get; set; }
    public int? AuthorityTargetTunnelDeviceId { get; set; }
    public int? AuthorityTargetComputerId { get; set; }
    public bool ServiceEnabled { get; set; }
    public bool ServiceInitialized { get; set; }
    public string? LastTargetCode { get; set; }
    public Dictionary<Guid, string> PeerAliases { get; set; } = [];

    /// <summary>
    /// Left out of the JSON so the file never stores its own location; only Load and Save set it.
    /// </summary>
    [JsonIgnore]
    public string? LoadedPath { get; private set; }

    public static AgentConfig Load()
    {
        if (!File.Exists(DefaultPath)) return new();
        // A file that holds the JSON literal null gives null here, so the defaults are used
        // instead; malformed JSON throws JsonException.
        var config = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(DefaultPath)) ?? new();
        config.LoadedPath = DefaultPath;
        return config;
    }

    public void Save()
    {
        // After a Load, Save writes to the loaded file even if DefaultPath has changed since.
        var path = LoadedPath ?? DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
        LoadedPath = path;
    }

    public void ValidateServerUrl()
    {
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("Servidor invalido. Use uma URL http ou https.");
    }

    public void SetPeerAlias(Guid id, string? alias)
    {
        // A null or blank alias removes the entry, and removing an id that has none does nothing;
        // any other alias is stored trimmed, so "  box " becomes "box".
        if (string.IsNullOrWhiteSpace(alias)) PeerAliases.Remove(id);
        else PeerAliases[id] = alias.Trim();
        // Saves even when nothing changed, so the file always reflects PeerAliases after the call.
        Save();
    }
}
