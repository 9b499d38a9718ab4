namespace singpass_client.v2.corppass;

/// <summary>
/// State held between the PAR call and the callback; each value must be fed back unchanged to the
/// later token and userinfo requests.
/// </summary>
public class CorppassResponsePushedAuthorization
{
    /// <summary>
    /// The state to be sent to the Authorization Server for CSRF protection.
    /// </summary>
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// The nonce sent with this authorization request.
    /// </summary>
    public string Nonce { get; set; } = string.Empty;
    /// <summary>
    /// The PKCE code_verifier generated for this authorization request.
    /// </summary>
    public string CodeVerifier { get; set; } = string.Empty;
    /// <summary>
    /// The request_uri returned by the PAR endpoint.
    /// </summary>
    public string RequestUri { get; set; } = string.Empty;
    /// <summary>
    /// Lifetime in seconds of the request_uri.
    /// </summary>
    public int ExpiresIn { get; set; }
    /// <summary>
    /// The DPoP key pair generated for this authorization request.
    /// </summary>
    public String? PrivateEphemeralKey { get; set; }
    /// <summary>
    /// The DPoP key pair generated for this authorization request.
    /// </summary>
    public String? PublicEphemeralKey { get; set; }
}
