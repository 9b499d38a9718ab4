/*
 * Runs the Corppass sign-in flow as four HTTP-facing steps that the caller chains together. The
 * first step is a pushed authorization request (PAR) that carries PKCE and a fresh ephemeral DPoP
 * key. The second builds the browser authorization URL from the returned request_uri. The third
 * exchanges the callback code for tokens, and the fourth fetches the user profile and decrypts it
 * from a JWE. The client holds no state between calls: the PAR result carries the state, nonce,
 * code verifier and serialized key pair, and the later calls take the verifier and an ECDsa key
 * pair as parameters. Any non-success HTTP status becomes a CorppassException carrying the status
 * code and response body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using singpass_client.SingpassExtensions;
using CorppassUserInfo = singpass_client.v2.corppass.CorppassIDToken;

namespace singpass_client.v2.corppass;

/// <summary>
/// Client for interacting with Corppass v2 APIs.
/// </summary>
public class CorppassClient(
    HttpClient httpClient,
    IOptions<CorppassOptions> options,
    ILogger<CorppassClient> logger
) : ICorppassClient
{
    /// <summary>
    /// Each dependency is checked when the client is built, so a missing registration fails at
    /// construction rather than on the first request.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    /// <summary>
    /// Options are read once here through IOptions.Value, so the client keeps whatever values were
    /// bound when it was created.
    /// </summary>
    private readonly CorppassOptions _options = (options ?? throw new ArgumentNullException(nameof(options))).Value;
    private readonly ILogger<CorppassClient> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Passing null for state or nonce makes the method generate one. Either way, the values used
    /// are returned so the callback can compare them against what comes back.
    /// </summary>
    public async Task<CorppassResponsePushedAuthorization> SendPushedAuthorizationRequestAsync(
        string? state = null,
        string? nonce = null,
        CancellationToken cancellationToken = default
    )
    {
        _logger.LogInformation("Creating Corppass pushed authorization request");

        state ??= GlobalUtility.GenerateState();
        nonce ??= GlobalUtility.GenerateNonce();

        // Generate code_verifier and compute code_challenge
        _logger.LogDebug("Creating Corppass authorization codeVerifier and codeChallenge");
        // The verifier stays on the client side and is returned to the caller. Only its challenge
        // goes to the server, and the form declares S256, so ComputeCodeChallenge must produce
        // that method's output.
        var codeVerifier = GlobalUtility.GenerateCodeVerifier();
        var codeChallenge = GlobalUtility.ComputeCodeChallenge(codeVerifier);

        // Build the PAR request body (essential OIDC parameters only)
        var formContent = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "response_type", "code" },
            { "client_id", _options.ClientId },
            { "redirect_uri", _options.PARCallbackUrl },
            { "scope", _options.PARScope },
            { "state", state },
            { "nonce", nonce },
            { "authentication_context_type", _options.AuthenticationContextType },
            { "code_challenge", codeChallenge },
            { "code_challenge_method", "S256" },
            { "client_assertion_type", _options.ClientAssertionType }
        };

        // Generate the ephemeral DPoP JWT and store its components
        _logger.LogDebug("Generating Corppass DPop JWT...");
        // A new key pair is generated for each PAR, and its proof is bound to PARDPoPHTU. The keys
        // are returned serialized so the token and user-info calls can prove possession of the
        // same key.
        var (ephemeralJwt, ePublicKey, ePrivateKey) = GlobalUtility.GenerateEphemeralDPopJWT(_options.PARDPoPHTU);
        _logger.LogDebug("Generated Corppass DPop JWT");
        // Generate the JWT-signed token for client authentication
        _logger.LogDebug("Generating Corppass Assertion JWT...");
        // The signing key is read from KeySigPath on every call. The assertion's audience is the
        // PAR endpoint, whereas the token call uses TokenEndpoint.
        var privateKey = GlobalUtility.LoadPrivateKey(_options.KeySigPath);
        var signedJwtToken =
            GlobalUtility.GenerateJWTSignedToken(
                _options.ClientId,
                _options.PAREndpoint,
                _options.SigningKeyId,
                privateKey
            );
        _logger.LogDebug("Generated Corppass JWT");
        // client_assertion is added to the Ordinal-keyed dictionary only after the assertion is
        // built, completing the form before it is encoded.
        formContent["client_assertion"] = signedJwtToken;

        // Prepare the PAR request message
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.PAREndpoint)
        {
            Content = new FormUrlEncodedContent(formContent!),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        // The DPoP proof is attached as a content header. HttpClient sends content headers
        // together with the request, so the server still receives it as a DPoP header.
        request.Content.Headers.Add("DPoP", ephemeralJwt);

        _logger.LogDebug("Sending PAR request");

        // Send the PAR request
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // For a 4xx or 5xx status, the body is read before throwing so that the server's error
        // text reaches both the log and the exception's Error property.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogError(
                "Authorization request failed with status code {StatusCode} and error {Error}",
                response.StatusCode,
                error
            );
            throw new CorppassException(
                message: $"Authorization request failed with status code {response.StatusCode}",
                statusCode: response.StatusCode,
                error:error
            );
        }

        _logger.LogDebug("Authorization request succeeded with status code {StatusCode}", response.StatusCode);

        // Parse the response
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Received token response");
        // If the body deserializes to null, no exception is thrown here. Instead, the result falls
        // back to an empty RequestUri and an ExpiresIn of 0, which differs from
        // SendTokenRequestAsync.
        var result = JsonConvert.DeserializeObject<CorppassResponseAuthApi>(responseContent);

        // The result bundles everything the later steps need. The SerializeECDsa calls differ only
        // in their flag: true for the private key and false for the public one.
        return new CorppassResponsePushedAuthorization
        {
            State = state,
            Nonce = nonce,
            CodeVerifier = codeVerifier,
            RequestUri = result?.RequestUri ?? string.Empty,
            ExpiresIn = result?.ExpiresIn ?? 0,
            PublicEphemeralKey = ePublicKey.SerializeECDsa(false),
            PrivateEphemeralKey = ePrivateKey.SerializeECDsa(true)
        };
    }
    
    /// <summary>
    /// Only client_id and request_uri go on the URL because every other authorization parameter was
    /// already pushed in the PAR. An empty RequestUri still produces a URL.
    /// </summary>
    public string GenerateAuthorizationUrl(CorppassResponsePushedAuthorization response)
    {
        _logger.LogInformation("Generating Corppass authorization url for state {State}", response.State);

        var queryParams = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            { "client_id", _options.ClientId },
            { "request_uri", response.RequestUri }
        };

        var url = GlobalUtility.BuildUrl(_options.AuthorizationEndpoint, queryParams);
        _logger.LogInformation(
            "Generated Corppass authorization URL for state {State}: {AuthorizationUri}",
            response.State,
            url
        );
        return url;
    }

    /// <summary>
    /// The code comes from the authorization callback and codeVerifier comes from the PAR result.
    /// The DPoP proof is signed with the supplied key pair instead of a new one.
    /// </summary>
    public async Task<CorppassResponseTokenApi> SendTokenRequestAsync(
        string code,
        string codeVerifier,
        ECDsa publicKey,
        ECDsa privateKey,
        CancellationToken cancellationToken = default
    )
    {
        _logger.LogInformation("Creating Corppass Token request");
        // redirect_uri comes from TokenCallbackUrl, which is a separate setting from the
        // PARCallbackUrl sent in the PAR.
        var formContent = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "grant_type", "authorization_code" },
            { "client_id", _options.ClientId },
            { "redirect_uri", _options.TokenCallbackUrl },
            { "client_assertion_type", _options.ClientAssertionType },
            { "code_verifier", codeVerifier },
            { "code", code },
        };

        // Generate the JWT-signed token for client authentication
        _logger.LogDebug("Generating Corppass Assertion JWT...");
        // The signing key is reloaded for this request. This assertion's audience is
        // TokenEndpoint.
        var signingKey = GlobalUtility.LoadPrivateKey(_options.KeySigPath);
        var signedJwtToken =
            GlobalUtility.GenerateJWTSignedToken(
                _options.ClientId,
                _options.TokenEndpoint,
                _options.SigningKeyId,
                signingKey
            );
        _logger.LogDebug("Generated Corppass JWT");
        formContent["client_assertion"] = signedJwtToken;

        // Generate the ephemeral DPoP JWT and store its components
        _logger.LogDebug("Generating Corppass DPop JWT...");
        // The key pair is supplied by the caller, so the two key values returned by the helper are
        // discarded. No HTTP method is passed here, whereas the user-info call passes GET
        // explicitly.
        var (ephemeralJwt, _, _) = GlobalUtility.GenerateEphemeralDPopJWTFromKey(
            publicKey,
            privateKey,
            _options.TokenDPoPHTU
        );
        _logger.LogDebug("Generated Corppass DPop JWT");

        // Prepare the token request message
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(formContent!),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        request.Content.Headers.Add("DPoP", ephemeralJwt);

        _logger.LogDebug("Sending Token request");

        // Send the token request
        using var response = _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
        // Error handling is the same as for the PAR: the status and body are logged and then
        // thrown in a CorppassException.
        if (!response.IsSuccessStatusCode)
        {
            var error = response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();
            _logger.LogError(
                "Token request failed with status code {StatusCode} and error {Error}",
                response.StatusCode,
                error
            );
            throw new CorppassException(
                message: $"Token request failed with status code {response.StatusCode}",
                statusCode: response.StatusCode,
                error: error
            );
        }

        _logger.LogDebug("Token request succeeded with status code {StatusCode}", response.StatusCode);

        // Parse the response
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Received token response");
        var result = JsonConvert.DeserializeObject<CorppassResponseTokenApi>(responseContent);
        // A body that deserializes to null throws a CorppassException with no StatusCode, even
        // though the HTTP call succeeded.
        return result ?? throw new CorppassException("Failed to deserialize token response.");
    }

    /// <summary>
    /// The access token comes from the token response. The key pair is passed to
    /// GenerateEphemeralDPopJWTFromKey as in the token call. The returned profile is a
    /// CorppassIDToken, referred to here by its CorppassUserInfo alias.
    /// </summary>
    public Task<CorppassUserInfo> SendUserInfoRequestAsync(
        string accessToken,
        ECDsa publicKey,
        ECDsa privateKey,
        CancellationToken cancellationToken = default
    )
    {
        _logger.LogInformation("Getting Corppass user profile for access token");

        // The token is checked before any hashing or key work. A null, empty or whitespace value
        // throws an ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        // ath is the DPoP access-token hash. Placing it in the proof ties that proof to this
        // specific access token.
        var ath = GlobalUtility.ComputeATH(accessToken);
        _logger.LogDebug("Computed ATH: {ATH}", ath);

        // Generate the ephemeral DPoP JWT and store its components
        _logger.LogDebug("Generating Corppass DPop JWT...");
        var (ephemeralJwt, _, _) = GlobalUtility.GenerateEphemeralDPopJWTFromKey(
            publicKey,
            privateKey,
            _options.UserInfoDPoPHTU,
            "GET",
            ath
        );
        _logger.LogDebug("Generated Corppass DPop JWT");

        // Prepare the user info request message
        using var request = new HttpRequestMessage(HttpMethod.Get, _options.UserInfoEndpoint);
        // The access token is sent under the DPoP authorization scheme rather than Bearer.
        request.Headers.Authorization =
            new AuthenticationHeaderValue("DPoP", accessToken);
        // Because a GET carries no content, the proof goes on the request headers, unlike the two
        // POST calls.
        request.Headers.Add("DPoP", ephemeralJwt);
        _logger.LogDebug("Prepared Corppass user info request");

        // Send the userinfo request
        using var response = _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            var error = response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
            _logger.LogError(
                "Failed to retrieve Corppass user profile with status code {StatusCode} and error {Error}",
                response.StatusCode,
                error
            );
            throw new CorppassException("Failed to retrieve Corppass user profile.", response.StatusCode, error);
        }

        _logger.LogDebug("Retrieved Corppass user profile with status code {StatusCode}", response.StatusCode);

        // Parse the response
        var responseContent = response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();

        _logger.LogDebug("Received user profile response");

        _logger.LogDebug("Loading private key for decrypting user profile");
        // The decryption key is loaded from KeyEncPath on every call and disposed when the method
        // ends.
        using var decryptionKey = GlobalUtility.LoadECDHPrivateKey(_options.KeyEncPath);

        // Decrypt the JWE into a JWT
        _logger.LogDebug("Decrypting user profile JWE");
        // The response body is a JWE. Decryption reports its outcome through Success and
        // ErrorMessage, and a failure is turned into a CorppassException below.
        var result = GlobalUtility.DecryptJweToJwt(decryptionKey, responseContent);
        _logger.LogDebug("Decryption result: Success={Success}, ErrorMessage={ErrorMessage}", result.Success, result.ErrorMessage);
        _logger.LogDebug("Decrypted user profile JWT");

        if (result.Success)
        {
            // The decrypted JWT's claims are mapped onto a CorppassIDToken.
            var entityInfo = GlobalUtility.ParseCorppassEntityInfo(result.ParsedJwt);

            // The method has already finished synchronously, so the profile is wrapped in a
            // completed Task.
            return Task.FromResult(entityInfo);
        }

        _logger.LogError("Failed to decrypt user profile JWE: {ErrorMessage}", result.ErrorMessage);
        throw new CorppassException("Failed to decrypt user profile JWE: " + result.ErrorMessage);


    }

}
