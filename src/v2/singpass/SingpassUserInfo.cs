using Newtonsoft.Json;

namespace singpass_client.v2.singpass;

/// <summary>
/// The person_info claim of the userinfo JWT: the data items of the default PARScope.
/// </summary>
public record SingpassUserInfo
{
    [JsonProperty("uinfin")]
    public SingpassUserInfoBase? UINFIN { get; set; }

    [JsonProperty("name")]
    public SingpassUserInfoBase? Name { get; set; }

    /// <summary>
    /// Sex arrives as a code plus a description, like a child's.
    /// </summary>
    [JsonProperty("sex")]
    public SingpassUserInfoChildSex? Sex { get; set; }

    [JsonProperty("dob")]
    public SingpassUserInfoBase? DateOfBirth { get; set; }

    [JsonProperty("email")]
    public SingpassUserInfoBase? Email { get; set; }

    [JsonProperty("mobileno")]
    public SingpassUserInfoMobileNo? MobileNo { get; set; }

    [JsonProperty("regadd")]
    public SingpassUserInfoAddress? RegisteredAddress { get; set; }

    [JsonProperty("childrenbirthrecords")]
    public List<SingpassUserInfoChild>? ChildrenBirthRecords { get; set; }

    [JsonProperty("sponsoredchildrenrecords")]
    public List<SingpassUserInfoChild>? SponsoredChildrenRecords { get; set; }
}

/// <summary>
/// A data item that carries its content in "value".
/// </summary>
public record SingpassUserInfoBase
{
    [JsonProperty("value")]
    public string? Value { get; set; }
}

/// <summary>
/// The mobile number item: prefix, area code and number, each a value item.
/// </summary>
public record SingpassUserInfoMobileNo
{
    [JsonProperty("prefix")]
    public SingpassUserInfoBase? Prefix { get; set; }

    [JsonProperty("areacode")]
    public SingpassUserInfoBase? AreaCode { get; set; }

    [JsonProperty("nbr")]
    public SingpassUserInfoBase? Number { get; set; }
}

/// <summary>
/// A child's line of the user card.
/// </summary>
public record SingpassChildCard
{
    [JsonProperty("name")]
    public string Name { get; set; } = null!;
    [JsonProperty("nric")]
    public string NRIC { get; set; } = null!;
    [JsonProperty("gender")]
    public string Gender { get; set; } = null!;
    [JsonProperty("dateOfBirth")]
    public DateTime? DateOfBirth { get; set; }
}
