/*
 * Serializable shape holding a key under "jwt", plus "typ" and "alg" strings that come prefilled
 * with the defaults shown.
 */
using Newtonsoft.Json;

namespace singpass_client.Corppass;

public class CorppassDPoPJWT
{
    [JsonProperty("jwt")]
    public CorppassJsonWebKey? Jwt { get; set; }
    
    [JsonProperty("typ")]
    public string? Typ { get; set; } = "ES256";

    [JsonProperty("alg")] public string? Alg { get; set; } = "dpop+jwt";
}
