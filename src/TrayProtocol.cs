/*
 * Immutable records defining protocol messages: a command holding a Cmd string plus optional
 * hello, ask or location payloads, and a service state snapshot with remaining minutes, block
 * details and request statuses.
 */
namespace GallaRen.Core;

public sealed record TrayAsk(string? Type, int? Minutes, string? AppKey, string? Label, string? Reason = null);

public sealed record TrayLocation(int CommandId, double? Lat, double? Lon, double? AccuracyM, string? Error);

public sealed record TrayCommand(string? Cmd, TrayHello? Hello = null, TrayAsk? Ask = null, TrayLocation? Location = null);

public sealed record RequestStatus(int Id, string? Type, string? Status, int? MinutesGranted, string? Label);

/// <summary>
/// Message, RingId and LocateId default to null, so callers can omit them.
/// </summary>
public sealed record ServiceState(
    string? ChildName,
    int? MinutesLeft,
    BlockInfo? Block,
    IReadOnlyList<RequestStatus>? Requests,
    string? Message = null,
    int? RingId = null,
    int? LocateId = null);

public sealed record BlockInfo(string? Kind, string? Reason, string? App, string? Site, bool DeviceWide);
