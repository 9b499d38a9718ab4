/*
 * Newtonsoft.Json mapping types for a nested authorization response, plus a cache record.
 * CorppassAuthInfo holds a ResultSet, which holds a row count and a list of ESrvcResult entries;
 * each of those pairs a service id with an AuthResultSet of AuthRow entries. CorppassCacheItem has
 * no JSON attributes and stands apart from that chain.
 */
using Newtonsoft.Json;

namespace singpass_client.v2.corppass;

public class CorppassAuthInfo
{
    [JsonProperty("Result_Set")]
    public ResultSet ResultSet { get; set; }
}

public class ResultSet
{
    [JsonProperty("ESrvc_Row_Count")]
    public int ESrvcRowCount { get; set; }

    [JsonProperty("ESrvc_Result")]
    public List<ESrvcResult> ESrvcResult { get; set; }
}

public class ESrvcResult
{
    [JsonProperty("CPESrvcID")]
    public string CPESrvcID { get; set; }

    [JsonProperty("Auth_Result_Set")]
    public AuthResultSet AuthResultSet { get; set; }
}

public class AuthResultSet
{
    [JsonProperty("Row_Count")]
    public int RowCount { get; set; }

    [JsonProperty("Row")]
    public List<AuthRow> Row { get; set; }
}

public class AuthRow
{
    [JsonProperty("CPEntID_SUB")]
    public string CPEntIDSub { get; set; }

    [JsonProperty("CPRole")]
    public string CPRole { get; set; }

    /// <summary>
    /// StartDate and EndDate stay raw strings, so no date format is enforced during
    /// deserialization.
    /// </summary>
    [JsonProperty("StartDate")]
    public string StartDate { get; set; }

    [JsonProperty("EndDate")]
    public string EndDate { get; set; }

    /// <summary>
    /// Elements are typed as object, so their shape is left to the JSON tokens received.
    /// </summary>
    [JsonProperty("Parameter")]
    public List<object> Parameter { get; set; }
}

public class CorppassCacheItem
{
    /// <summary>
    /// Code has no initializer and stays null until assigned, unlike the string fields below, which
    /// start empty.
    /// </summary>
    public string Code { get; set; }
    public string AuthorizationUrl { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string CodeVerifier { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    /// <summary>
    /// The ephemeral key pair is nullable and may be absent.
    /// </summary>
    public string? PrivateEphemeralKey { get; set; }
    public string? PublicEphemeralKey { get; set; }
}
