/*
 * Carries a pushed authorization result with the state, nonce and code verifier the caller keeps
 * for later steps, plus optional ephemeral key strings that stay null unless set.
 */
namespace singpass_client.Corppass;

public class CorppassPushedAuthorizationResponse
{
    public string State { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string CodeVerifier { get; set; } = string.Empty;
    public string RequestUri { get; set; } = string.Empty;
    public int ExpiresIn { get; set; } = default!;
    public string? PrivateEphemeralKey { get; set; } = null;
    public string? PublicEphemeralKey { get; set; } = null;
}
