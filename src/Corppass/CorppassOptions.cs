/*
 * Holds the settings the Corppass client reads: client identity, endpoint addresses, the htu
 * values placed in DPoP proofs, authentication context values and the key id stamped on signed
 * client assertions. Most strings default to empty, and endpoint-like values default to fixed
 * addresses unless configuration overrides them.
 */
using System.Text.Json.Serialization;

namespace singpass_client.Corppass;

public class CorppassOptions
{
    /// <summary>
    /// ClientId becomes both issuer and sub of the client assertion built in
    /// CorppassUtility.GenerateJWTSignedToken.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;
    public string PAREndpoint { get; set; } = string.Empty;
    public string PARCallbackUrl { get; set; } = string.Empty;
    public string PARScope { get; set; } = string.Empty;
    public string AuthorizationEndpoint { get; set; } = "https://stg-id.corppass.gov.sg/mga/sps/oauth/oauth20/authorize";
    public string Audience { get; set; } = string.Empty;
    public string PARDPoPHTU { get; set; } = "https://stg-id.corppass.gov.sg/request";
    public string AuthenticationContextType { get; set; } = "APP_AUTHENTICATION_DEFAULT";
    public string AuthenticationContextMessage { get; set; } = "Login as corporate user";
    public string ACRValues { get; set; } = "urn:singpass:authentication:loa:2";
    public string ClientAssertionType { get; set; } = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
    public string SigningKeyId { get; set; } = "sig-2025-10-07T14:56:38Z";
    public string TokenEndpoint { get; set; } = string.Empty;
    public string TokenCallbackUrl { get; set; } = string.Empty;
    public string TokenDPoPHTU { get; set; } = "https://stg-id.corppass.gov.sg/mga/sps/oauth/oauth20/token";
    public string UserInfoEndpoint { get; set; } = "https://stg-id.corppass.gov.sg/userinfo";
    public string UserInfoDPoPHTU { get; set; } = "https://stg-id.corppass.gov.sg/userinfo";
    public string CorppassJwksEndpoint { get; set; } = "https://stg-id.corppass.gov.sg/.well-known/keys";

    /// <summary>
    /// Left out of System.Text.Json serialization; null means no timeout is set here.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? HttpTimeout { get; set; }
}
