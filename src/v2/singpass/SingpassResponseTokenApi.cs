using Newtonsoft.Json;
using System.Linq;

namespace singpass_client.v2.singpass;


/// <summary>
/// ID Token and Access Token retrieved from token endpoint
/// IDToken needs to be decrypted using client's encryption key
/// </summary>
public class SingpassResponseTokenApi
{
    /// <summary>
    /// Every string here is declared with null!, so a field that is missing from the response JSON
    /// stays null.
    /// </summary>
    [JsonProperty("access_token")]
    public string AccessToken { get; set; } = null!;
    [JsonProperty("scope")]
    public string Scope { get; set; } = null!;
    [JsonProperty("id_token")]
    public string IdToken { get; set; } = null!;
    [JsonProperty("token_type")]
    public string TokenType { get; set; } = null!;
    /// <summary>
    /// ExpiresIn is a count of seconds and stays zero if the field is absent.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
