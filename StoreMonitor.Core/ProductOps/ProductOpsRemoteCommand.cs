namespace StoreMonitor.Core.ProductOps;

/// <summary>
/// A request the licence server passes on from the user's Telegram (scan, graph_today, graph_date,
/// graph_metric); the id is used to send the result back.
/// </summary>
public sealed record ProductOpsRemoteCommand(string CommandId, string CommandType, string? Argument);

/// <summary>
/// Status is "completed" or "failed"; ImageBase64 carries a PNG graph when there is one.
/// </summary>
public sealed record ProductOpsRemoteCommandResult(string Status, string Message, string? ImageBase64);
