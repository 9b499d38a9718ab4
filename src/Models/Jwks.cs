using System.Text.Json.Serialization;

namespace singpass_client.Models;

/// <summary>
/// A JSON Web Key Set as the JWKS endpoint serves it (read with System.Text.Json).
/// </summary>
public class Jwks
{
    [JsonPropertyName("keys")]
    public List<Jwk>? Keys { get; set; }
}

/// <summary>
/// One elliptic-curve key of the set, found by its kid.
/// </summary>
public class Jwk
{
    [JsonPropertyName("kid")]
    public string? Kid { get; set; }

    [JsonPropertyName("kty")]
    public string? Kty { get; set; }

    [JsonPropertyName("crv")]
    public string? Crv { get; set; }

    [JsonPropertyName("x")]
    public string? X { get; set; }

    [JsonPropertyName("y")]
    public string? Y { get; set; }
}
