/*
 * Runs the Corppass login over DPoP-bound OAuth: a pushed authorization request, the browser
 * authorization URL, the code-for-token exchange and the user-info fetch.
 * CreatePushedAuthorizationRequestAsync makes the PKCE verifier and an ephemeral key pair and
 * returns both in its result. GenerateAuthorizationUrl turns that result's request URI into the
 * browser link. ExchangeCodeAsync then takes that verifier and the rebuilt key pair, and
 * GetUserProfileAsync takes the same pair, to sign their DPoP proofs. Each POST also carries a
 * client assertion signed with the key at signingPrivateKeyPath, and a non-success status throws
 * CorppassException holding the status and the body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using singpass_client.SingpassExtensions;
using CorppassAuthApiResponse = singpass_client.v2.corppass.CorppassResponseAuthApi;
using CorppassIDToken = singpass_client.v2.corppass.CorppassIDToken;
using GlobalUtility = singpass_client.v2.GlobalUtility;

namespace singpass_client.Corppass;

public class CorppassClient : ICorppassClient
{
    private readonly HttpClient _httpClient;
    
    /// <summary>
    /// Taken from options.Value once, in the constructor; every endpoint, callback URL and DPoP htu
    /// used below comes from it.
    /// </summary>
    private readonly CorppassOptions _options;
    
    private readonly ILogger<CorppassClient> _logger;
    
    public CorppassClient(HttpClient httpClient, IOptions<CorppassOptions> options, ILogger<CorppassClient> logger)
    {
        // Null arguments fail here, at construction, instead of on the first request.
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<CorppassPushedAuthorizationResponse> CreatePushedAuthorizationRequestAsync(
        string state,
        string nonce,
        string signingPrivateKeyPath,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating Corppass pushed authorization request");
        _logger.LogDebug("Creating Corppass authorization codeVerifier and codeChallenge");
        // Only the challenge goes to the server now; the verifier is returned to the caller, and
        // ExchangeCodeAsync must send it back so the server can match it against this challenge.
        var codeVerifier = GlobalUtility.GenerateCodeVerifier();
        var codeChallenge = GlobalUtility.ComputeCodeChallenge(codeVerifier);

        // Keys are compared ordinally because they are exact protocol parameter names;
        // client_assertion is added after the assertion is signed, before the dictionary becomes
        // the body.
        var formContent = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["response_type"] = "code",
            ["client_id"] = _options.ClientId,
            ["redirect_uri"] = _options.PARCallbackUrl,
            ["scope"] = _options.PARScope,
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256",
            ["authentication_context_type"] = _options.AuthenticationContextType,
            ["authentication_context_message"] = _options.AuthenticationContextMessage,
            ["acr_values"] = _options.ACRValues,
            ["client_assertion_type"] = _options.ClientAssertionType,
        };

        _logger.LogDebug("Generating Corppass DPop JWT...");
        // A fresh key pair is made for each PAR call, and its proof is bound to PARDPoPHTU. The
        // pair is returned so that the token and user-info calls can sign with the same key.
        var (dpopProofToken, publicKey, privateKey) =
            CorppassUtility.GenerateEphemeralDPopJWT(_options.PARDPoPHTU);
        _logger.LogDebug("Generated Corppass DPop JWT");

        _logger.LogDebug("Generating Corppass Assertion JWT...");
        // Loaded again from signingPrivateKeyPath on each call; GetUserProfileAsync loads its
        // decryption key from the same path.
        var privateKeyECDsa = CorppassUtility.LoadPrivateKey(signingPrivateKeyPath);

        var assertionJwt = CorppassUtility.GenerateJWTSignedToken(_options, privateKeyECDsa);
        _logger.LogDebug("Generated Corppass JWT");

        formContent["client_assertion"] = assertionJwt;

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.PAREndpoint)
        {
            Content = new FormUrlEncodedContent(formContent)
        };
        // Replaces the content type that FormUrlEncodedContent set. The DPoP proof is added to the
        // content headers, which HttpClient sends along with the request headers.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        request.Content.Headers.Add("DPoP", dpopProofToken);

        _logger.LogDebug("Sending PAR request");
        using var response = await _httpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // The error body is read only on this path and is kept in the exception's Error, so
        // callers can see what the server returned.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogError(
                "Authorization request failed with status code {StatusCode} and error {Error}",
                response.StatusCode,
                error
            );
            throw new CorppassException($"Authorization request failed with status code {response.StatusCode}",
                response.StatusCode, error);
        }
        
        _logger.LogDebug("Authorization request succeeded with status code {StatusCode}", response.StatusCode);

        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Received token response");
        // A null result, as from a body of "null", does not throw here: RequestUri falls back to
        // "" and ExpiresIn to 0. GenerateAuthorizationUrl would then build a URL with an empty
        // request_uri.
        var corppassAuthApiResponse = JsonConvert.DeserializeObject<CorppassAuthApiResponse>(content);
        
        return new CorppassPushedAuthorizationResponse
        {
            State =  state,
            Nonce = nonce,
            CodeVerifier = codeVerifier,
            RequestUri  = corppassAuthApiResponse?.RequestUri ?? "",
            ExpiresIn = corppassAuthApiResponse?.ExpiresIn ?? 0,
            PublicEphemeralKey = publicKey.SerializeECDsa(false),
            PrivateEphemeralKey = privateKey.SerializeECDsa()
        };
    }

    /// <summary>
    /// Exchanges the authorization code for tokens. codeVerifier must be the one from the PAR
    /// result, and the key pair must be the ephemeral pair made there, because the DPoP proof for
    /// TokenDPoPHTU is signed with it. A null deserialized response throws, unlike in the PAR call.
    /// </summary>
    public async Task<CorppassTokenApiResponse> ExchangeCodeAsync(
        string code,
        string codeVerifier,
        string signingPrivateKeyPath,
        ECDsa publicKey,
        ECDsa privateKey,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating Corppass Token request");

        var formContent = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = _options.ClientId,
            ["redirect_uri"] = _options.TokenCallbackUrl,
            ["client_assertion_type"] = _options.ClientAssertionType,
            ["code_verifier"] = codeVerifier,
            ["code"] = code
        };
        
        _logger.LogDebug("Generating Corppass Assertion JWT...");
        var privateKeyECDsa = CorppassUtility.LoadPrivateKey(signingPrivateKeyPath);

        var assertionJwt = CorppassUtility.GenerateJWTSignedToken(_options, privateKeyECDsa);
        _logger.LogDebug("Generated Corppass JWT");

        formContent["client_assertion"] = assertionJwt;
        
        _logger.LogDebug("Generating Corppass DPop JWT...");
        // Uses the supplied pair instead of making a new one; only the proof is kept from the
        // returned tuple.
        var (dpopProofToken, _, _) =
            CorppassUtility.GenerateEphemeralDPopJWTFromKey(publicKey, privateKey, _options.TokenDPoPHTU);
        _logger.LogDebug("Generated Corppass DPop JWT");
        
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(formContent)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        request.Content.Headers.Add("DPoP", dpopProofToken);

        _logger.LogDebug("Sending Token request");
        using var response = _httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        if (!response.IsSuccessStatusCode)
        {
            var error = response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();
            _logger.LogError(
                "Token request failed with status code {StatusCode} and error {Error}",
                response.StatusCode,
                error
            );
            throw new CorppassException($"Token request failed with status code {response.StatusCode}",
                response.StatusCode, error);
        }

        _logger.LogDebug("Token request succeeded with status code {StatusCode}", response.StatusCode);

        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Received token response");

        return JsonConvert.DeserializeObject<CorppassTokenApiResponse>(content)
               ?? throw new CorppassException("Failed to deserialize token response.");
    }

    /// <summary>
    /// Only client_id and the request_uri from the PAR result go in the query, because every other
    /// parameter was already pushed to the server.
    /// </summary>
    public string GenerateAuthorizationUrl(
        CorppassPushedAuthorizationResponse response)
    {
        _logger.LogInformation(
            "Generating Corppass authorization url for state {State}",
            response.State
        );
        
        var queryParams = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["client_id"] = _options.ClientId,
            ["request_uri"] = response.RequestUri
        };
        
        var authorizationUri =
            GlobalUtility.BuildUrl(_options.AuthorizationEndpoint, queryParams);
        
        _logger.LogInformation(
            "Generated Singpass authorization URL for state {State}: {AuthorizationUri}",
            response.State,
            authorizationUri
        );

        return authorizationUri;
    }

    /// <summary>
    /// publicKey and privateKey must be the ephemeral pair that the access token is bound to. The
    /// profile arrives as a JWE, decrypted with the private key at signingPrivateKeyPath.
    /// </summary>
    public async Task<CorppassIDToken> GetUserProfileAsync(
        string accessToken,
        string signingPrivateKeyPath,
        ECDsa publicKey,
        ECDsa privateKey,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Getting Corppass user profile for access token");

        // The ath value is computed from the same access token string that goes in the
        // Authorization header below, so the two must match.
        var ath = CorppassUtility.ComputeATH(accessToken);

        _logger.LogDebug("Generating Corppass DPop JWT...");
        // The proof is made for GET and UserInfoDPoPHTU and includes ath. It is signed with the
        // pair the token is bound to.
        var (dpopProofToken, _, _) = CorppassUtility.GenerateEphemeralDPopJWTFromKey(
            publicKey, privateKey, _options.UserInfoDPoPHTU, ath, "GET");
        _logger.LogDebug("Generated Corppass DPop JWT");

        using var request = new HttpRequestMessage(HttpMethod.Get, _options.UserInfoEndpoint);
        // The DPoP scheme, not Bearer, presents the token together with the proof header added
        // next.
        request.Headers.Authorization = new AuthenticationHeaderValue("DPoP", accessToken);
        request.Headers.Add("DPoP", dpopProofToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, so the same text serves either as the error
        // detail or as the JWE to decrypt.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(
                "Failed to retrieve Corppass user profile with status code {StatusCode} and error {Error}",
                response.StatusCode,
                content
            );
            throw new CorppassException("Failed to retrieve Corppass user profile.", response.StatusCode, content);
        }

        _logger.LogDebug("Decrypting user profile JWE");
        // The file at signingPrivateKeyPath is loaded here as an ECDH key, so one file serves both
        // for signing the assertions and for decrypting the profile; the key is disposed when the
        // method returns.
        using var decryptionKey = GlobalUtility.LoadECDHPrivateKey(signingPrivateKeyPath);
        var result = GlobalUtility.DecryptJweToJwt(decryptionKey, content);
        // Decryption reports failure through the result instead of throwing; that failure becomes
        // a CorppassException with no status code.
        if (!result.Success)
        {
            _logger.LogError("Failed to decrypt user profile JWE: {ErrorMessage}", result.ErrorMessage);
            throw new CorppassException("Failed to decrypt user profile JWE: " + result.ErrorMessage);
        }

        return GlobalUtility.ParseCorppassEntityInfo(result.ParsedJwt);
    }
}
