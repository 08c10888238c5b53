/*
 * Wraps a list of store summary snapshots in one container object.
 */
using System.Collections.Generic;

namespace StoreMonitor.Ui;

internal sealed class StoreSummaryHistoryFile
{
    /// <summary>
    /// Has no initializer, so it stays null until set.
    /// </summary>
    public List<StoreSummarySnapshot> Snapshots { get; set; }
}
