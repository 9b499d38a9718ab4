/*
 * Declares the v2 Corppass sign-in as three steps. A pushed request comes first, and its response
 * feeds GenerateAuthorizationUrl. A token request follows with the returned code, the pushed
 * verifier and an ephemeral key pair, and then a userinfo request with the access token and that
 * same pair.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using Jose;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using singpass_client.Corppass;
using CorppassUserInfo = singpass_client.v2.corppass.CorppassIDToken;

namespace singpass_client.v2.corppass;

public enum CorppassEntityType
{
    UEN,
    NON_UEN,
    GSTN
}

public interface ICorppassClient
{
    Task<CorppassResponsePushedAuthorization> SendPushedAuthorizationRequestAsync(
        string? state = null,
        string? nonce = null,
        CancellationToken cancellationToken = default
    );

    string GenerateAuthorizationUrl(CorppassResponsePushedAuthorization response);

    Task<CorppassResponseTokenApi> SendTokenRequestAsync(
        string code,
        string codeVerifier,
        ECDsa publicKey, ECDsa privateKey,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// The result is a CorppassIDToken, under the CorppassUserInfo alias.
    /// </summary>
    Task<CorppassUserInfo> SendUserInfoRequestAsync(
        string accessToken,
        ECDsa publicKey, ECDsa privateKey,
        CancellationToken cancellationToken = default
    );

}
