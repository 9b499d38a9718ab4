/*
 * Holds the Corppass user and entity profile that the user-info call returns after decrypting the
 * JWE and parsing its claims.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace singpass_client.v2.corppass;

/// <summary>
/// Represents a user profile returned from the Corppass API.
/// </summary>
public record CorppassIDToken
{
    public string? Name { get; set; }

    public string? IdentityNumber { get; set; }

    public string? IdentityCOI { get; set; }

    public string? Subtype { get; set; }

    public string? AccountType { get; set; }

    public string? EntityName { get; set; }

    /// <summary>
    /// EntityType is written and read as the enum member's name rather than its numeric value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public CorppassEntityType EntityType { get; set; }

    public string? EntityRegNumber { get; set; }

    public string? EntityCOI { get; set; }

    public string? EntityUENStatus { get; set; }
}
