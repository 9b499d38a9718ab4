namespace singpass_client.v2.corppass;

/// <summary>
/// Represents configuration options for Corppass integration.
/// </summary>
public sealed class CorppassOptions
{

    /// <summary>
    /// Optional HTTP timeout for Corppass token requests.
    /// </summary>
    public TimeSpan? HttpTimeout { get; set; }

    // Pushed Authorization Request (PAR) settings
    /// <summary>
    /// Your OAuth client ID.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// PAR endpoint URL. e.g. "https://stg-id.singpass.gov.sg/fapi/par."
    /// </summary>
    public string PAREndpoint { get; set; } = string.Empty;

    /// <summary>
    /// OIDC URI registered for your application that receives the PAR.
    /// </summary>
    public string PARCallbackUrl { get; set; } = string.Empty;

    /// <summary>
    /// "openid authinfo tpauthinfo".
    /// </summary>
    public string PARScope { get; set; } = "openid authinfo tpauthinfo";

    /// <summary>
    /// Defaults to "urn:ietf:params:oauth:client-assertion-type:jwt-bearer".
    /// </summary>
    public string ClientAssertionType { get; set; } = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

    /// <summary>
    /// The HTTP request URI (htu) used when generating the DPoP proof JWT.
    /// </summary>
    public string PARDPoPHTU { get; set; } = string.Empty;

    /// <summary>
    /// Authentication context type for CorpPass, default: "APP_AUTHENTICATION_DEFAULT".
    /// </summary>
    public string AuthenticationContextType { get; set; } = "APP_AUTHENTICATION_DEFAULT";


    /// <summary>
    /// Path to signing private key used when creating JWT assertions.
    /// </summary>
    public string KeySigPath { get; set; } = "../Config/sig_private_key.pem";

    /// <summary>
    /// Path to encryption private key used for JWE decryption (PEM).
    /// </summary>
    public string KeyEncPath { get; set; } = "../Config/enc_private_key.pem";

    /// <summary>
    /// Optional key id (kid) used when creating client assertions.
    /// </summary>
    public string SigningKeyId { get; set; } = "sig-2025-10-07T14:56:38Z";

    /// <summary>
    /// Optional audience value for requests (if required by the AS).
    /// </summary>
    public string Audience { get; set; } = string.Empty;

    /// <summary>
    /// Authorization endpoint (OpenID Connect) for the Corppass server.
    /// </summary>
    public string AuthorizationEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Token endpoint URL for the Corppass server.
    /// </summary>
    public string TokenEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Callback URL for token responses.
    /// </summary>
    public string TokenCallbackUrl { get; set; } = string.Empty;

    /// <summary>
    /// The HTTP request URI (htu) used when generating the DPoP proof JWT for token endpoint.
    /// </summary>
    public string TokenDPoPHTU { get; set; } = string.Empty;

    /// <summary>
    /// Optional Userinfo endpoint URL for the Corppass server.
    /// </summary>
    public string UserInfoEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// The HTTP request URI (htu) used when generating the DPoP proof JWT for userinfo endpoint.
    /// </summary>
    public string UserInfoDPoPHTU { get; set; } = string.Empty;
}
