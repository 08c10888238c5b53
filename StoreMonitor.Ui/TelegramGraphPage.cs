using StoreMonitor.Core;


namespace StoreMonitor.Ui;

/// <summary>
/// A single graph page sent to Telegram subscribers.
/// The kind defaults to <see cref="TelegramGraphPageKind.CustomerGraph"/>.
/// </summary>
internal sealed record TelegramGraphPage(
    string FileName,
    string Caption,
    byte[] Image,
    TelegramGraphPageKind Kind = TelegramGraphPageKind.CustomerGraph);
