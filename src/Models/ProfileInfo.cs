using System.Text.Json.Serialization;

namespace Ixviro.Desktop.Models;

/// <summary>
/// Represents user profile information.
/// </summary>
public class ProfileInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("user_email")]
    public string UserEmail { get; set; } = string.Empty;

    /// <summary>
    /// Null when the key is absent. The string fields start as empty strings instead.
    /// </summary>
    [JsonPropertyName("node_id")]
    public long? NodeId { get; set; }

    [JsonPropertyName("is_current")]
    public bool IsCurrent { get; set; }

    /// <summary>
    /// Returns user_email if present, otherwise falls back to Name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(UserEmail) ? Name : UserEmail;
}
