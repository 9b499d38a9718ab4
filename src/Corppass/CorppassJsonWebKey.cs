/*
 * Elliptic-curve public key in JSON Web Key form: key type, curve, and x and y coordinates, each
 * empty until set.
 */
using Newtonsoft.Json;

namespace singpass_client.Corppass;

public class CorppassJsonWebKey
{
    [JsonProperty("kty")] public string Kty { get; set; } = string.Empty;
    [JsonProperty("crv")] public string Crv { get; set; } = string.Empty;
    [JsonProperty("x")] public string X { get; set; } = string.Empty;
    [JsonProperty("y")] public string Y { get; set; } = string.Empty;
}
