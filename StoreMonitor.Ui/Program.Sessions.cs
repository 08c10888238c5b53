/*
 * Defines the private data shapes that Program uses for its sessions: a result from the admin
 * credential prompt, records for local profiles and running processes, an exception whose message
 * is meant for the user, and two session-state classes. One state class covers API-key licensing
 * and the other covers admin login. Each state class is immutable after construction and converts
 * itself into a RuntimeApiContext. The key session sets IsAdminMode false and the admin session
 * sets it true, so later code can branch on a single context type. The trailing records carry
 * client identity fields, a disconnect reason and login credentials.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

internal static partial class Program
{
    private sealed record AdminLoginPromptResult(string ApiBaseUrl, string LoginId, string Password);

    private sealed record LocalProfileInfo(string ProfileName);

    private sealed record RunningStoreMonitorProcess(
        Process Process,
        string DisplayName,
        string ExecutablePath,
        string DirectoryPath)
    {
        /// <summary>
        /// Reads Process.HasExited without letting it throw. InvalidOperationException, which is
        /// raised when no process is associated, maps to true, so the entry counts as gone. Any
        /// other exception maps to false, so the entry is still treated as running.
        /// </summary>
        public bool HasExited()
        {
            try
            {
                return Process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    private sealed class UserVisibleException : Exception
    {
        /// <summary>
        /// The text is stored both as the base Message and in UserMessage, so callers can show
        /// UserMessage directly.
        /// </summary>
        public UserVisibleException(string userMessage) : base(userMessage)
        {
            UserMessage = userMessage;
        }

        public string UserMessage { get; }
    }

    /// <summary>
    /// Holds the outcome of an API-key connection: the key, the session header name and token,
    /// license limits and dates, and client identity. Every value is fixed at construction.
    /// </summary>
    private sealed class ApiLicenseSessionState
    {
        public ApiLicenseSessionState(
            string apiBaseUrl,
            string apiKey,
            string sessionHeaderName,
            string sessionToken,
            string? keyName,
            string? keyPrefix,
            string? roleName,
            DateOnly? validFromDate,
            DateOnly? validToDate,
            int maxStoreCount,
            int allowedConcurrentKeys,
            int sessionTimeoutSeconds,
            string clientName,
            string machineName,
            string appVersion,
            string clientInstanceId)
        {
            ApiBaseUrl = apiBaseUrl;
            ApiKey = apiKey;
            SessionHeaderName = sessionHeaderName;
            SessionToken = sessionToken;
            KeyName = keyName;
            KeyPrefix = keyPrefix;
            RoleName = roleName;
            ValidFromDate = validFromDate;
            ValidToDate = validToDate;
            MaxStoreCount = maxStoreCount;
            AllowedConcurrentKeys = allowedConcurrentKeys;
            SessionTimeoutSeconds = sessionTimeoutSeconds;
            ClientName = clientName;
            MachineName = machineName;
            AppVersion = appVersion;
            ClientInstanceId = clientInstanceId;
        }

        public string ApiBaseUrl { get; }
        public string ApiKey { get; }
        public string SessionHeaderName { get; }
        public string SessionToken { get; }
        public string? KeyName { get; }
        public string? KeyPrefix { get; }
        public string? RoleName { get; }
        public DateOnly? ValidFromDate { get; }
        public DateOnly? ValidToDate { get; }
        public int MaxStoreCount { get; }
        public int AllowedConcurrentKeys { get; }
        public int SessionTimeoutSeconds { get; }
        public string? ClientName { get; }
        public string? MachineName { get; }
        public string? AppVersion { get; }
        public string? ClientInstanceId { get; }

        /// <summary>
        /// Builds a non-admin context in which DisplayName is filled from KeyName. ClientName,
        /// MachineName, AppVersion and ClientInstanceId are not copied, so they remain only on this
        /// state object.
        /// </summary>
        public RuntimeApiContext ToRuntimeContext()
        {
            return new RuntimeApiContext
            {
                ApiBaseUrl = ApiBaseUrl,
                IsAdminMode = false,
                ApiKey = ApiKey,
                SessionHeaderName = SessionHeaderName,
                SessionToken = SessionToken,
                DisplayName = KeyName,
                KeyName = KeyName,
                KeyPrefix = KeyPrefix,
                RoleName = RoleName,
                ValidFromDate = ValidFromDate,
                ValidToDate = ValidToDate,
                MaxStoreCount = MaxStoreCount,
                AllowedConcurrentKeys = AllowedConcurrentKeys,
                SessionTimeoutSeconds = SessionTimeoutSeconds
            };
        }
    }

    /// <summary>
    /// Holds an admin login result. ExpiresAt is stored here, but ToRuntimeContext does not pass it
    /// on.
    /// </summary>
    private sealed class AdminLoginSessionState
    {
        public AdminLoginSessionState(
            string apiBaseUrl,
            string accessToken,
            string? loginId,
            string? displayName,
            string? roleName,
            DateTimeOffset expiresAt)
        {
            ApiBaseUrl = apiBaseUrl;
            AccessToken = accessToken;
            LoginId = loginId;
            DisplayName = displayName;
            RoleName = roleName;
            ExpiresAt = expiresAt;
        }

        public string ApiBaseUrl { get; }
        public string AccessToken { get; }
        public string? LoginId { get; }
        public string? DisplayName { get; }
        public string? RoleName { get; }
        public DateTimeOffset ExpiresAt { get; }

        /// <summary>
        /// Builds an admin context that carries AccessToken instead of an API key and session
        /// token. The license-limit fields are left at their defaults.
        /// </summary>
        public RuntimeApiContext ToRuntimeContext()
        {
            return new RuntimeApiContext
            {
                ApiBaseUrl = ApiBaseUrl,
                IsAdminMode = true,
                AccessToken = AccessToken,
                LoginId = LoginId,
                DisplayName = DisplayName,
                RoleName = RoleName
            };
        }
    }

    /// <summary>
    /// Matches the heartbeat record's fields plus a leading ClientInstanceId.
    /// </summary>
    private sealed record ApiKeyConnectRequestDto(
        string? ClientInstanceId,
        string? ClientName,
        string? MachineName,
        string? AppVersion,
        string? LocalIpAddress);

    private sealed record ApiKeyHeartbeatRequestDto(
        string? ClientName,
        string? MachineName,
        string? AppVersion,
        string? LocalIpAddress);

    /// <summary>
    /// Reason is nullable, so a disconnect can be described without giving a cause.
    /// </summary>
    private sealed record ApiKeyDisconnectRequestDto(string? Reason);

    private sealed record AdminLoginRequestDto(string LoginId, string Password);
}
