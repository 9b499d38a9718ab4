/*
 * Runs the Singpass sign-in without pushed requests or DPoP. CreateAuthorizationRequestAsync makes
 * a PKCE verifier and the full sign-in URL locally, and the caller keeps the returned item. Later
 * the caller passes that item's verifier, with the code from the callback, to ExchangeCodeAsync,
 * and then gives the access token to GetUserProfileAsync. The token request authenticates with a
 * client assertion signed by a key read from a file path, and the userinfo answer is decrypted by
 * the v2 client's shared reader with a key given the same way. Options are read once at
 * construction and shared by all calls, and any non-success answer becomes a SingpassException
 * carrying the status and the raw body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using singpass_client.v2;
using singpass_client.v2.singpass;
using HttpClient = System.Net.Http.HttpClient;
using FormUrlEncodedContent = System.Net.Http.FormUrlEncodedContent;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using V2SingpassClient = singpass_client.v2.singpass.SingpassClient;

namespace singpass_client.Singpass;

/// <summary>
/// Earlier Singpass client: the sign-in URL carries every parameter itself, and the token and
/// userinfo calls send no DPoP proof.
/// </summary>
public class SingpassClient : ISingpassClient
{
    private readonly HttpClient _httpClient;
    private readonly SingpassOptions _options;

    private readonly ILogger<SingpassClient> _logger;

    public SingpassClient(HttpClient httpClient, IOptions<SingpassOptions> options,
        ILogger<SingpassClient> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClient = httpClient;
        // Value is taken once here, so every call uses the options as they stood when this client
        // was made.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Builds the sign-in URL with the S256 challenge of a fresh verifier; nothing is sent. The
    /// caller must keep the returned verifier for the code exchange.
    /// </summary>
    public Task<SingpassCacheItem> CreateAuthorizationRequestAsync(string state, string nonce,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating Singpass authorization request");
        _logger.LogDebug("Creating Singpass authorization codeVerifier and codeChallenge");
        var codeVerifier = GlobalUtility.GenerateCodeVerifier();
        var codeChallenge = GlobalUtility.ComputeCodeChallenge(codeVerifier);

        // State and nonce go into the URL unchanged and come back in the returned item; comparing
        // them with what the callback brings is left to the caller.
        var queryParams = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["response_type"] = "code",
            ["client_id"] = _options.ClientId,
            ["redirect_uri"] = _options.PARCallbackUrl,
            ["scope"] = _options.PARScope,
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256",
        };

        var authorizationUrl = GlobalUtility.BuildUrl(_options.AuthorizationEndpoint, queryParams);
        _logger.LogInformation("Generated Singpass authorization URL for state {State}: {AuthorizationUri}", state,
            authorizationUrl);

        // Completes at once, as no request is made; the item holds everything the caller must keep
        // until the callback arrives.
        return Task.FromResult(new SingpassCacheItem
        {
            AuthorizationUrl = authorizationUrl,
            State = state,
            Nonce = nonce,
            CodeVerifier = codeVerifier
        });
    }

    /// <summary>
    /// The client assertion of the token request, signed with the key at signingPrivateKeyPath.
    /// </summary>
    public string GenerateJWTForTokenExchange(string code, string signingPrivateKeyPath)
    {
        _logger.LogDebug("Generating Singpass Assertion JWT...");
        // The signing key file is read and parsed again on every call.
        var privateKeyECDsa = GlobalUtility.LoadPrivateKey(signingPrivateKeyPath);
        return GlobalUtility.GenerateJWTSignedToken(_options.ClientId, _options.Audience, _options.SigningKeyId,
            privateKeyECDsa);
    }

    /// <summary>
    /// This token request carries only the client assertion and the PKCE verifier, with no DPoP
    /// header.
    /// </summary>
    public async Task<SingpassResponseTokenApi> ExchangeCodeAsync(string code, string codeVerifier,
        string signingPrivateKeyPath, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating Singpass Token request");

        // The initializer runs in order, so the client assertion, and with it the key load, is
        // made before the request exists; a missing or malformed key file fails before anything is
        // sent.
        var formContent = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = _options.ClientId,
            ["redirect_uri"] = _options.TokenCallbackUrl,
            ["client_assertion_type"] = _options.ClientAssertionType,
            ["code_verifier"] = codeVerifier,
            ["code"] = code,
            ["client_assertion"] = GenerateJWTForTokenExchange(code, signingPrivateKeyPath),
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(formContent)
        };

        _logger.LogDebug("Sending Token request");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked, so a failed answer's text can go into
        // both the log and the exception.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Token request failed with status code {StatusCode} and error {Error}",
                response.StatusCode, content);
            throw new SingpassException($"Token request failed with status code {response.StatusCode}",
                response.StatusCode, content);
        }

        _logger.LogInformation("Received token response");
        // A body that is JSON null deserializes to null and becomes a SingpassException with no
        // status code.
        return JsonConvert.DeserializeObject<SingpassResponseTokenApi>(content)
               ?? throw new SingpassException("Failed to deserialize token response.");
    }

    /// <summary>
    /// Calls the userinfo endpoint with the Bearer token and reads the person_info claim of the
    /// JWE answer, decrypted with the key at encryptPrivateKeyPath.
    /// </summary>
    public async Task<SingpassUserInfo> GetUserProfileAsync(string accessToken, string encryptPrivateKeyPath,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Getting Singpass user profile for access token");

        using var request = new HttpRequestMessage(HttpMethod.Get, _options.UserInfoEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Failed to retrieve Singpass user profile with status code {StatusCode} and error {Error}",
                response.StatusCode, content);
            throw new SingpassException("Failed to retrieve Singpass user profile.", response.StatusCode, content);
        }

        _logger.LogInformation("Received user profile response");
        // The reader is the v2 client's static one, so this client and the v2 client turn an
        // answer into SingpassUserInfo the same way.
        return V2SingpassClient.ReadUserInfo(content, encryptPrivateKeyPath, _logger);
    }
}
