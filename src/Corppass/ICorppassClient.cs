/*
 * Defines the Corppass client contract in call order: push the authorization request, build the
 * browser URL from its result, exchange the returned code, then fetch the user profile.
 * ExchangeCodeAsync and GetUserProfileAsync each take an ECDsa key pair, so the caller decides
 * which DPoP key each step uses.
 */
using System.Security.Cryptography;
using CorppassIDToken = singpass_client.v2.corppass.CorppassIDToken;

namespace singpass_client.Corppass;

public interface ICorppassClient
{
    Task<CorppassPushedAuthorizationResponse> CreatePushedAuthorizationRequestAsync(
        string state, string nonce, string signingPrivateKeyPath,
        CancellationToken cancellationToken = default);

    string GenerateAuthorizationUrl(CorppassPushedAuthorizationResponse response);

    Task<CorppassTokenApiResponse> ExchangeCodeAsync(
        string code, string codeVerifier, string signingPrivateKeyPath,
        ECDsa publicKey, ECDsa privateKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result type is the v2 CorppassIDToken, brought in through the alias above.
    /// </summary>
    Task<CorppassIDToken> GetUserProfileAsync(
        string accessToken, string signingPrivateKeyPath, 
        ECDsa publicKey, ECDsa privateKey,
        CancellationToken cancellationToken = default);
}
