/*
 * Defines the shapes used by the client: ServerMessage, ConnectGrant and Logon map to JSON through
 * their property-name attributes. LoginChallenge holds second-factor state. BrokerException adds
 * an optional numeric status and string code to an error message.
 */
using System.Text.Json.Serialization;

namespace VdiClient.Core;

/// <summary>
/// When in_sessions or read is missing from the JSON, the false defaults are used, so such a
/// message is never Urgent.
/// </summary>
public sealed record ServerMessage(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("created")] long Created,
    [property: JsonPropertyName("in_sessions")] bool InSessions = false,
    [property: JsonPropertyName("read")] bool Read = false)
{
    /// <summary>
    /// Created is read as Unix seconds and converted to the local time zone of the machine.
    /// </summary>
    public DateTime Date => DateTimeOffset.FromUnixTimeSeconds(Created).LocalDateTime;

    // Визуально выделяем только пока оповещение для пользователя в сесcии.
    public bool Urgent => InSessions && !Read;
}

public sealed record ConnectGrant(
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("gateway_path")] string GatewayPath,
    [property: JsonPropertyName("logon")] Logon Logon);

public sealed record Logon(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("user")] string User,
    [property: JsonPropertyName("password")] string Password);

public sealed record LoginChallenge(
    bool Enroll,
    string Pending,
    int RememberDays,
    bool DeviceTokenRejected,
    string? Secret = null,
    IReadOnlyList<string>? QrRows = null)
{
    /// <summary>
    /// The text depends only on Enroll and ignores the other fields.
    /// </summary>
    public override string ToString() => Enroll ? "привязка аутентификатора" : "код из аутентификатора";
}

public sealed class BrokerException(string message, int? status = null, string? code = null)
    : Exception(message)
{
    /// <summary>
    /// Status and Code stay null unless passed to the constructor.
    /// </summary>
    public int? Status { get; } = status;
    public string? Code { get; } = code;
}
