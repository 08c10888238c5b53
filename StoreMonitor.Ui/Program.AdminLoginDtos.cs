/*
 * Two immutable records, one holding an admin login result (token type, access token, expiry,
 * user), the other the signed-in user's identity and role name.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;

namespace StoreMonitor.Ui;

internal static partial class Program
{
    private sealed record AdminLoginResponseDto(
        string TokenType,
        string AccessToken,
        DateTimeOffset ExpiresAt,
        AdminUserDto User);

    private sealed record AdminUserDto(
        string UserId,
        string LoginId,
        string DisplayName,
        string RoleName);
}
