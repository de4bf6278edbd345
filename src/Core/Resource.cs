using System.Text.Json.Serialization;

namespace VdiClient.Core;

/// Рабочее место или пул, доступные пользователю.
public sealed record Resource(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("can_power")] bool CanPower = false,
    [property: JsonPropertyName("kind")] string? Kind = null)
{
    /// Без явного вида — узнаём пул по префиксу id.
    public bool IsPool => Kind == null ? Id.StartsWith("pool:", StringComparison.Ordinal) : Kind == "pool";
}
