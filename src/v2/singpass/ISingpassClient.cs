/*
 * Declares the v2 Singpass contract and the request kinds it tells apart. The general methods take
 * nullable isAdmin and isLogin flags that default to false. The Login_ variants drop isLogin and
 * form a separate login path. The token and user info calls take an ECDsa key pair from the
 * caller, so one pair can be carried from the token step to the user info step.
 * FetchSingpassStatus stands apart from the authorization flow.
 */
using System.Security.Cryptography;

namespace singpass_client.v2.singpass;

public enum SingpassRequestType
{
    /// <summary>
    /// UNDEFINED is listed first, so it is the value 0 and the default of this enum.
    /// </summary>
    UNDEFINED,
    LOGIN,
    REGISTER,
    REFRESH
}

public interface ISingpassClient
{
    /// <summary>
    /// State and nonce are optional here, while isAdmin and isLogin are nullable with false as
    /// default.
    /// </summary>
    Task<SingpassResponsePushedAuthorization> SendPushedAuthorizationRequestAsync(
        bool? isAdmin = false,
        string? state = null,
        string? nonce = null,
        bool? isLogin = false,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Takes the pushed authorization result, which carries what the URL is built from.
    /// </summary>
    string GenerateAuthorizationUrl(SingpassResponsePushedAuthorization response);

    Task<SingpassResponseTokenApi> SendTokenRequestAsync(
        string code,
        string codeVerifier,
        ECDsa publicKey, ECDsa privateKey,
        bool? isAdmin = false,
        bool? isLogin = false,
        CancellationToken cancellationToken = default
    );

    Task<SingpassUserInfo> SendUserInfoRequestAsync(
        string accessToken,
        ECDsa publicKey, ECDsa privateKey,
        CancellationToken cancellationToken = default
    );
    
    /// <summary>
    /// Status Service
    /// </summary>
    /// <returns>SingpassStatusResult</returns>
    Task<SingpassStatusResult> FetchSingpassStatus(
        CancellationToken cancellationToken = default
    );

    #region Sample of handling Login and Registration

    /// <summary>
    /// Send Login PAR request.
    /// </summary>
    Task<SingpassResponsePushedAuthorization> Login_SendPushedAuthorizationRequestAsync(
        bool? isAdmin = false,
        string? state = null,
        string? nonce = null,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Generate Login authorization url.
    /// </summary>
    string Login_GenerateAuthorizationUrl(SingpassResponsePushedAuthorization response);

    /// <summary>
    /// Send Login token request.
    /// </summary>
    Task<SingpassResponseTokenApi> Login_SendTokenRequestAsync(
        string code,
        string codeVerifier,
        ECDsa publicKey, ECDsa privateKey,
        bool? isAdmin = false,
        CancellationToken cancellationToken = default
    );

    #endregion
}
