/*
 * Declares a second Corppass contract with no authorization URL step and no key pair parameters.
 * The code is exchanged through RetrieveTokenAsync, and the profile call takes only the access
 * token.
 */
using CorppassIDToken = singpass_client.v2.corppass.CorppassIDToken;

namespace singpass_client.Corppass;

public interface ICorppassClientV1
{
    Task<CorppassPushedAuthorizationResponse> CreatePushedAuthorizationRequestAsync(
        string state, string nonce, string signingPrivateKeyPath,
        CancellationToken cancellationToken = default);

    Task<CorppassTokenApiResponse> RetrieveTokenAsync(
        string code, string codeVerifier, string signingPrivateKeyPath,
        CancellationToken cancellationToken = default);

    Task<CorppassIDToken> GetUserProfileAsync(string accessToken);
}
