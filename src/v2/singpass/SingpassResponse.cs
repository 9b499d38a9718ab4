/*
 * Newtonsoft.Json records for parts of a Singpass user info payload: a child entry, its sex, an
 * address and a country. The record fields not marked with attributes of their own are mapped by
 * name through JsonProperty.
 */
using System.Text.Json;
using Newtonsoft.Json;

namespace singpass_client.v2.singpass;

public record SingpassUserInfoChild
{
    [JsonProperty("sex")]
    public SingpassUserInfoChildSex Sex { get; set; }

    [JsonProperty("lastupdated")]
    public string LastUpdated { get; set; }

    [JsonProperty("source")]
    public string Source { get; set; }

    [JsonProperty("classification")]
    public string Classification { get; set; }

    [JsonProperty("name")]
    public SingpassUserInfoBase Name { get; set; }

    [JsonProperty("dob")]
    public SingpassUserInfoBase DateOfBirth { get; set; }

    /// <summary>
    /// Newtonsoft.Json fills these private properties because they carry JsonProperty; they are
    /// read only through NRIC.
    /// </summary>
    [JsonProperty("birthcertno")]
    private SingpassUserInfoBase _birthCertNo { get; set; }

    [JsonProperty("nric")]
    private SingpassUserInfoBase _nric { get; set; }

    /// <summary>
    /// JsonIgnore keeps this computed value from being written under its own name. If the payload
    /// has both birthcertno and nric, it returns birthcertno. If it has only nric, it returns that.
    /// If it has neither, it returns null.
    /// </summary>
    [JsonIgnore]
    public SingpassUserInfoBase NRIC
    {
        get
        {
            return _birthCertNo ?? _nric;
        }
    }
}

public record SingpassUserInfoChildSex
{
    [JsonProperty("code")]
    public string Code { get; set; }

    /// <summary>
    /// The JSON "desc" key lands in Value, and SingpassUserInfoCountry uses the same mapping.
    /// </summary>
    [JsonProperty("desc")]
    public string Value { get; set; }
}

public record SingpassUserInfoAddress
{
    [JsonProperty("lastupdated")]
    public string LastUpdated { get; set; }

    [JsonProperty("source")]
    public string Source { get; set; }

    [JsonProperty("classification")]
    public string Classification { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("block")]
    public SingpassUserInfoBase Block { get; set; }

    [JsonProperty("floor")]
    public SingpassUserInfoBase Floor { get; set; }

    [JsonProperty("building")]
    public SingpassUserInfoBase Building { get; set; }

    [JsonProperty("street")]
    public SingpassUserInfoBase Street { get; set; }

    [JsonProperty("unit")]
    public SingpassUserInfoBase Unit { get; set; }

    [JsonProperty("postal")]
    public SingpassUserInfoBase PostalCode { get; set; }

    /// <summary>
    /// Country uses a code/desc record, not SingpassUserInfoBase like the other address parts.
    /// </summary>
    [JsonProperty("country")]
    public SingpassUserInfoCountry Country { get; set; }
}

public record SingpassUserInfoCountry
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("desc")]
    public string Value { get; set; }
}
