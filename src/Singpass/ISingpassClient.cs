/*
 * Declares a Singpass client whose types are aliases onto the v2.singpass models, so
 * SingpassAuthorizationRequest is really SingpassCacheItem. The flow runs: create the
 * authorization request, exchange the code with a signing key file, then fetch the profile with an
 * encryption key file.
 */
using SingpassAuthorizationRequest = singpass_client.v2.singpass.SingpassCacheItem;
using SingpassMyInfo = singpass_client.v2.singpass.SingpassUserInfo;
using SingpassTokenResponse = singpass_client.v2.singpass.SingpassResponseTokenApi;

namespace singpass_client.Singpass;

public interface ISingpassClient
{
    Task<SingpassAuthorizationRequest> CreateAuthorizationRequestAsync(
        string state, string nonce,
        CancellationToken cancellationToken = default);

    Task<SingpassTokenResponse> ExchangeCodeAsync(
        string code, string codeVerifier, string signingPrivateKeyPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the code and the signing key path and returns the signed JWT as a string.
    /// </summary>
    string GenerateJWTForTokenExchange(string code, string signingPrivateKeyPath);

    Task<SingpassMyInfo> GetUserProfileAsync(
        string accessToken, string encryptPrivateKeyPath,
        CancellationToken cancellationToken = default);
}
