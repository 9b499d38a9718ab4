/*
 * Maps the token endpoint's JSON fields onto properties. A missing expires_in leaves ExpiresIn at
 * 0, and missing string fields stay null.
 */
using Newtonsoft.Json;

namespace singpass_client.v2.corppass;

/// <summary>
/// Response from the Corppass Token endpoint.
/// </summary>
public class CorppassResponseTokenApi
{
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }
    [JsonProperty("scope")]
    public string? Scope { get; set; }
    [JsonProperty("id_token")]
    public string? IdToken { get; set; }
    [JsonProperty("token_type")]
    public string? TokenType { get; set; }
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
