/*
 * Maps the token endpoint's JSON reply through Newtonsoft.Json, binding snake_case names such as
 * access_token to properties. Fields absent from the reply keep their defaults: null strings and
 * zero ExpiresIn.
 */
using Newtonsoft.Json;

namespace singpass_client.Corppass;

public class CorppassTokenApiResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; } = default!;

    [JsonProperty("scope")]
    public string Scope { get; set; } = default!;

    [JsonProperty("id_token")]
    public string IdToken { get; set; } = default!;

    [JsonProperty("token_type")]
    public string TokenType { get; set; } = default!;

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; } = default!;
}
