/*
 * Immutable records describing a machine and what is exchanged about it: a registration request
 * and its reply, a stored identity, and status, profile, trust and audit views where last-seen
 * time may be absent.
 */
namespace Garrobex.Tunnel.Core;

/// <summary>
/// Holds the reply's id, secret and display code together with the request's name, platform and
/// version.
/// </summary>
public sealed record MachineIdentity(
    Guid MachineId,
    string MachineSecret,
    string DisplayCode,
    string Name,
    string Platform,
    string Version);

public sealed record RegisterMachineRequest(
    string Name,
    string Platform,
    string Version);

public sealed record RegisterMachineResponse(
    Guid MachineId,
    string MachineSecret,
    string DisplayCode);

public sealed record MachineStatusResponse(
    string DisplayCode,
    bool Online,
    DateTimeOffset? LastSeen);

public sealed record MachineProfileResponse(
    Guid MachineId,
    string DisplayCode,
    string Name,
    string Platform,
    string Version,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeen,
    bool Online);

public sealed record TrustedMachineResponse(
    Guid MachineId,
    string DisplayCode,
    string Name,
    string Platform,
    DateTimeOffset TrustedAt,
    bool Online,
    DateTimeOffset? LastSeen);

/// <summary>
/// One thing the server recorded for a machine: register, allowed, denied or revoked.
/// </summary>
public sealed record AuditEventResponse(
    DateTimeOffset OccurredAt,
    string EventType,
    string? ActorDisplayCode,
    string? TargetDisplayCode,
    string? Details);
