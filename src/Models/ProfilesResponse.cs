using System.Text.Json.Serialization;

namespace Ixviro.Desktop.Models;

/// <summary>
/// Represents the local API profiles response.
/// </summary>
public class ProfilesResponse
{
    [JsonPropertyName("current_profile_id")]
    public string CurrentProfileId { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a response without this key yields no profiles.
    /// </summary>
    [JsonPropertyName("profiles")]
    public System.Collections.Generic.List<ProfileInfo> Profiles { get; set; } = new();
}
