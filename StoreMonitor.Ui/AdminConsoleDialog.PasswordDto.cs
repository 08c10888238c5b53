/*
 * Nests a private record in the admin console dialog that pairs a current password string with a
 * new one.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    /// <summary>
    /// Only AdminConsoleDialog can create this record, and each positional parameter becomes a
    /// read-only property with the same name.
    /// </summary>
    private sealed record AdminChangePasswordRequestDto(
        string CurrentPassword,
        string NewPassword);
}
