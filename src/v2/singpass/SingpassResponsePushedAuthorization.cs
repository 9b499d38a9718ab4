namespace singpass_client.v2.singpass;

/// <summary>
/// Response from PAR request. This object holds data that we will need to get access tokens.
/// </summary>
public record SingpassResponsePushedAuthorization
{
    /// <summary>
    /// These values come from the pushed authorization step and must be kept until the token
    /// exchange, where the returned state and nonce are compared and the verifier is sent.
    /// </summary>
    public string State { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string CodeVerifier { get; set; } = string.Empty;
    public string RequestUri { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
    /// <summary>
    /// The ephemeral keys are declared with null! and have no real default, so they are null until
    /// they are assigned.
    /// </summary>
    public string PrivateEphemeralKey { get; set; } = null!;
    public string PublicEphemeralKey { get; set; } = null!;
}
