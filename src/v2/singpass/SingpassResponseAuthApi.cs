using Newtonsoft.Json;
using System.Linq;

namespace singpass_client.v2.singpass;

/// <summary>
/// Response from singpass after making PAR request using DPoP
/// </summary>
public class SingpassResponseAuthApi
{
    /// <summary>
    /// A one time use, short lived URL that will be sent to singpass on request_uri param that will be used to redirect the client to singpass for authentication
    /// </summary>
    [JsonProperty("request_uri")]
    public string RequestUri { get; set; } = string.Empty;
    /// <summary>
    /// Expires in seconds.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
