/*
 * Runs the Corppass pushed-authorization login with DPoP only on the PAR call; the token call uses
 * just a signed client assertion, and the user-info call uses a Bearer token.
 * CreatePushedAuthorizationRequestAsync makes the PKCE verifier and an ephemeral key pair and
 * returns both. RetrieveTokenAsync needs that verifier together with the authorization code, and
 * GetUserProfileAsync needs the access token that RetrieveTokenAsync returns. A failed HTTP status
 * throws CorppassException holding the status and the response body.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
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
using FormUrlEncodedContent = System.Net.Http.FormUrlEncodedContent;
using HttpClient = System.Net.Http.HttpClient;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;

namespace singpass_client.Corppass;

public class CorppassClientV1 : ICorppassClientV1
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read from options.Value once at construction; it supplies every endpoint, callback URL and
    /// client setting used below.
    /// </summary>
    private readonly CorppassOptions _options;

    private readonly ILogger<CorppassClientV1> _logger;

    public CorppassClientV1(HttpClient httpClient, IOptions<CorppassOptions> options,
        ILogger<CorppassClientV1> logger)
    {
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
        // The challenge is sent now; the verifier goes back to the caller, and RetrieveTokenAsync
        // must send it so the server can match the two.
        var codeVerifier = GlobalUtility.GenerateCodeVerifier();
        var codeChallenge = GlobalUtility.ComputeCodeChallenge(codeVerifier);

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
        // Only this request carries a DPoP proof, made for PARDPoPHTU. The ephemeral pair is still
        // serialized into the result.
        var (dpopProofToken, publicKey, privateKey) =
            CorppassUtility.GenerateEphemeralDPopJWT(_options.PARDPoPHTU);
        _logger.LogDebug("Generated Corppass DPop JWT");

        _logger.LogDebug("Generating Corppass Assertion JWT...");
        // Loaded from signingPrivateKeyPath again on each call, here and in RetrieveTokenAsync.
        var privateKeyECDsa = CorppassUtility.LoadPrivateKey(signingPrivateKeyPath);

        var assertionJwt = CorppassUtility.GenerateJWTSignedToken(_options, privateKeyECDsa);
        _logger.LogDebug("Generated Corppass JWT");

        formContent["client_assertion"] = assertionJwt;

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.PAREndpoint)
        {
            Content = new FormUrlEncodedContent(formContent)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        // The proof is added to the content headers, which HttpClient sends along with the request
        // headers.
        request.Content.Headers.Add("DPoP", dpopProofToken);

        _logger.LogDebug("Sending PAR request");
        using var response = await _httpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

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
        // If this yields null, nothing throws: RequestUri becomes "" and ExpiresIn becomes 0 in
        // the result.
        var corppassAuthApiResponse = JsonConvert.DeserializeObject<CorppassAuthApiResponse>(content);

        return new CorppassPushedAuthorizationResponse
        {
            State = state,
            Nonce = nonce,
            CodeVerifier = codeVerifier,
            RequestUri = corppassAuthApiResponse?.RequestUri ?? "",
            ExpiresIn = corppassAuthApiResponse?.ExpiresIn ?? 0,
            PublicEphemeralKey = publicKey.SerializeECDsa(false),
            PrivateEphemeralKey = privateKey.SerializeECDsa()
        };
    }

    /// <summary>
    /// Exchanges the authorization code for tokens, authenticated only by the signed client
    /// assertion. codeVerifier must be the one returned by CreatePushedAuthorizationRequestAsync
    /// for this login.
    /// </summary>
    public async Task<CorppassTokenApiResponse> RetrieveTokenAsync(string code, string codeVerifier,
        string signingPrivateKeyPath, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating Corppass Token request");

        _logger.LogDebug("Generating JWT...");
        var privateKeyECDsa = CorppassUtility.LoadPrivateKey(signingPrivateKeyPath);

        var assertionJwt = CorppassUtility.GenerateJWTSignedToken(_options, privateKeyECDsa);
        _logger.LogDebug("Generated JWT token");

        // client_assertion goes straight into the initializer, because no DPoP step comes between
        // signing it and building the body.
        var formContent = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = _options.ClientId,
            ["redirect_uri"] = _options.TokenCallbackUrl,
            ["client_assertion_type"] = _options.ClientAssertionType,
            ["code_verifier"] = codeVerifier,
            ["code"] = code,
            ["client_assertion"] = assertionJwt,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(formContent)
        };
        // Replaces the content type that FormUrlEncodedContent set with one that names the utf-8
        // charset explicitly.
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/x-www-form-urlencoded") { CharSet = "utf-8" };

        _logger.LogDebug("Sending Token request");
        using var response = _httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        // The error body is read only on this path and kept in the exception's Error.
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

        // A body that deserializes to null throws here, so callers never receive a null response.
        return JsonConvert.DeserializeObject<CorppassTokenApiResponse>(content)
               ?? throw new CorppassException("Failed to deserialize token response.");
    }

    /// <summary>
    /// Like the token call, this sends no DPoP proof: the access token goes as Bearer and the
    /// profile arrives as a signed JWT.
    /// </summary>
    public async Task<CorppassIDToken> GetUserProfileAsync(string accessToken)
    {
        _logger.LogInformation("Getting Corppass user profile for access token");

        using var request = new HttpRequestMessage(HttpMethod.Get, _options.UserInfoEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // No cancellation token is passed, so a caller cannot cancel this request or the body
        // read.
        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        // Read before the status check, so the same text serves as the error detail or as the
        // profile JWT.
        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(
                "Failed to retrieve Corppass user profile with status code {StatusCode} and error {Error}",
                response.StatusCode,
                content
            );
            throw new CorppassException("Failed to retrieve Corppass user profile.", response.StatusCode, content);
        }

        // ReadJwtToken only decodes the compact JWT and does not check a signature. A body that is
        // not a well-formed JWT makes it throw an exception that is not wrapped in
        // CorppassException.
        return GlobalUtility.ParseCorppassEntityInfo(new JwtSecurityTokenHandler().ReadJwtToken(content));
    }
}
