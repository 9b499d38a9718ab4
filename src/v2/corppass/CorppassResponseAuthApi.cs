using Newtonsoft.Json;

namespace singpass_client.v2.corppass;

/// <summary>
/// Envelope for Corppass Pushed Authorization Request (PAR) response.
/// </summary>
public class CorppassResponseAuthApi
{
    /// <summary>
    /// Maps the PAR response's snake_case fields; absent fields keep the defaults of empty and
    /// zero.
    /// </summary>
    [JsonProperty("request_uri")]
    public string RequestUri { get; set; } = string.Empty;
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
