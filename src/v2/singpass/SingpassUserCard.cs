/*
 * Gathers the userinfo result into one record that Newtonsoft.Json serializes under the camelCase
 * names given in each JsonProperty attribute, so renaming a C# property leaves the wire name
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using Newtonsoft.Json;

namespace singpass_client.v2.singpass;

/// <summary>
/// User card containing data from userinfo API call
/// </summary>
public record SingpassUserCard
{

    [JsonProperty("state")]
    public string State { get; set; } = null!;
    [JsonProperty("name")]
    public string Name { get; set; } = null!;
    [JsonProperty("nric")]
    public string NRIC { get; set; } = null!;
    [JsonProperty("email")]
    public string Email { get; set; } = null!;
    [JsonProperty("gender")]
    public string Gender { get; set; } = null!;
    /// <summary>
    /// Nullable, so an absent or null dateOfBirth value deserializes to null instead of
    /// DateTime.MinValue.
    /// </summary>
    [JsonProperty("dateOfBirth")]
    public DateTime? DateOfBirth { get; set; }
    [JsonProperty("mobileNo")]
    public string? MobileNo { get; set; }
    [JsonProperty("street")]
    public string? Street { get; set; }
    [JsonProperty("postalCode")]
    public string? PostalCode { get; set; }
    [JsonProperty("block")]
    public string? Block { get; set; }
    [JsonProperty("floor")]
    public string? Floor { get; set; }
    [JsonProperty("unit")]
    public string? Unit { get; set; }
    [JsonProperty("country")]
    public string? Country { get; set; }
    [JsonProperty("building")]
    public string? Building { get; set; }
    [JsonProperty("alreadyExists")]
    public bool AlreadyExists { get; set; }
    [JsonProperty("idTalbenoUser")]
    public long? IdTalbenoUser { get; set; }
    [JsonProperty("loginToken")]
    public string LoginToken { get; set; } = null!;
    /// <summary>
    /// StringEnumConverter writes the enum member's name instead of its number, and reading an
    /// unrecognised name throws during deserialization.
    /// </summary>
    [JsonProperty("action")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public SingpassRequestType Action { get; set; }
    /// <summary>
    /// Set to null! only to satisfy the nullable checker, so it stays null until assigned or read
    /// from a children array in the JSON.
    /// </summary>
    [JsonProperty("children")]
    public List<SingpassChildCard> Children { get; set; } = null!;
}
