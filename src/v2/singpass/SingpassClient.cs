/*
 * Runs a Singpass sign-in using pushed authorization (PAR), PKCE and DPoP, then decrypts the user
 * profile. The calls go in order. SendPushedAuthorizationRequestAsync posts the request and
 * returns state, nonce, code verifier, request_uri and a new ephemeral key pair in serialized
 * form. GenerateAuthorizationUrl turns that request_uri into the browser URL.
 * SendTokenRequestAsync trades the returned code and the stored verifier for tokens.
 * SendUserInfoRequestAsync fetches the profile, and ReadUserInfo decrypts it. Token and user info
 * requests sign their DPoP proofs with the ephemeral pair created at the PAR step. The Login_
 * methods follow the same path with the login client id.
 */
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;
using singpass_client.SingpassExtensions;
using Jose;

namespace singpass_client.v2.singpass;

/// <summary>
/// Holds the values of one sign-in in progress, with the ephemeral keys kept as strings. Strings
/// default to empty, Type defaults to UNDEFINED and the other members default to null or false.
/// </summary>
public class SingpassCacheItem {
    public bool CreateChildren { get; set; } = false;
    public string? PrivateEphemeralKey { get; set; }
    public string? PublicEphemeralKey { get; set; }
    public string? Code { get; set; }
    public string AuthorizationUrl { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string CodeVerifier { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public SingpassRequestType Type { get; set; } = SingpassRequestType.UNDEFINED;
    public SingpassUserCard? UserInfo { get; set; }
}
public class SingpassClient : ISingpassClient {
    private readonly HttpClient _httpClient;
    private readonly SingpassOptions _options;
    private readonly ILogger<SingpassClient> _logger;
    public SingpassClient(HttpClient httpClient, IOptions<SingpassOptions> options, ILogger<SingpassClient> logger) {
        ArgumentNullException.ThrowIfNull(httpClient, nameof(httpClient));
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        _httpClient = httpClient;
        // Option values are read once here and used for the client's whole lifetime.
        _options = options.Value;
        _logger = logger;
    }

    /*
    * Creates a PAR Request
    */
    public async Task<SingpassResponsePushedAuthorization> SendPushedAuthorizationRequestAsync(bool? isAdmin = false, string? state = null, string? nonce = null, bool? isLogin = false, CancellationToken cancellationToken = default) {

        _logger.LogInformation("Creating Singpass pushed authorization request");

        // New values are generated only for null. An empty string passed by the caller is sent as
        // is.
        state ??= GlobalUtility.GenerateState();
        nonce ??= GlobalUtility.GenerateNonce();

        _logger.LogDebug("Creating Singpass authorization codeVerifier and codeChallenge");
        // Only the S256 challenge goes to the server. The verifier is returned to the caller, who
        // must present it again in the token request.
        string codeVerifier = GlobalUtility.GenerateCodeVerifier();
        string codeChallenge = GlobalUtility.ComputeCodeChallenge(codeVerifier);

        // Only an explicit true selects the login client. Null and false both use ClientId. The
        // same id must also go into the client assertion below, so both read this variable.
        string clientId = (isLogin != null && isLogin == true) ? _options.Login_ClientId : _options.ClientId;

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["response_type"] = "code",
            ["client_id"] = clientId,
            ["redirect_uri"] = (isAdmin != null && isAdmin == true) ? _options.AdminCallbackUrl : _options.PARCallbackUrl,
            ["scope"] = (isLogin != null && isLogin == true) ? _options.Login_PARScope : _options.PARScope,
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256",
            ["client_assertion_type"] = _options.ClientAssertionType
        };
        // Added only for login. Add is safe because the key is not in the initializer above.
        if (isLogin != null && isLogin == true) {
            parameters.Add("authentication_context_type", _options.AuthenticationContextType);
        }

        _logger.LogDebug("Generating Singpass DPop JWT...");
        // A fresh key pair is made for every PAR. The pair comes back out of this method
        // serialized, because later DPoP proofs for the same code must be signed with this key.
        var (dPopJwt, pub, priv) = GlobalUtility.GenerateEphemeralDPopJWT(_options.PARDPoPHTU, null);
        _logger.LogDebug("Generated Singpass DPop JWT");


        _logger.LogDebug("Generating Singpass Assertion JWT...");
        // Generate Singpass JWT
        var ecdsa = GlobalUtility.LoadPrivateKey(_options.KeySigPath);
        string jwt = GlobalUtility.GenerateJWTSignedToken(clientId, _options.Audience, _options.SigningKeyId, ecdsa);
        _logger.LogDebug("Generated Singpass JWT");

        // Must be set before the FormUrlEncodedContent below is built, since the content encodes
        // the dictionary at construction.
        parameters["client_assertion"] = jwt;

        using var message = new HttpRequestMessage(HttpMethod.Post, _options.PAREndpoint) {
            Content = new FormUrlEncodedContent(parameters)
        };

        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        // HttpClient sends content headers together with request headers, so the proof still
        // reaches the server as a DPoP header.
        message.Content.Headers.Add("DPoP", dPopJwt);
        _logger.LogDebug("Sending PAR request");

        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode) {
            var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogError("Authorization request failed with status code {StatusCode} and error {Error}", response.StatusCode, error);
            // The raw response body travels in the exception's Error property alongside the status
            // code.
            throw new SingpassException($"Authorization request failed with status code {response.StatusCode}", response.StatusCode, error);
        }

        _logger.LogDebug("Authorization request succeeded with status code {StatusCode}", response.StatusCode);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Received token response");

        // If the body deserializes to null, no exception is thrown. RequestUri becomes "" and
        // ExpiresIn becomes 0, so callers must check for an empty RequestUri.
        var responseContentMap = JsonConvert.DeserializeObject<SingpassResponseAuthApi>(content);
        return new SingpassResponsePushedAuthorization() {
            State = state,
            Nonce = nonce,
            CodeVerifier = codeVerifier,
            RequestUri = responseContentMap?.RequestUri ?? "",
            ExpiresIn = responseContentMap?.ExpiresIn ?? 0,
            PublicEphemeralKey = SingpassServiceExtensions.SerializeECDsa(pub, false),
            PrivateEphemeralKey = SingpassServiceExtensions.SerializeECDsa(priv, true)
        };
    }

    /*
     * Generates the Authorization URL for the user to login
     */
    public string GenerateAuthorizationUrl(SingpassResponsePushedAuthorization response) {

        // Only client_id and request_uri go in the URL. Everything else was pushed in the PAR.
        // This version always uses ClientId; Login_GenerateAuthorizationUrl is the login
        // counterpart.
        _logger.LogInformation("Generating Singpass authorization url for state {State}", response.State);

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["client_id"] = _options.ClientId,
            ["request_uri"] = response.RequestUri
        };

        var uri = GlobalUtility.BuildUrl(_options.AuthorizationEndpoint, parameters);

        _logger.LogInformation("Generated Singpass authorization URL for state {State}: {AuthorizationUri}", response.State, uri);

        return uri;
    }

    /*
     * Creates a token request to get the access token and ID token
     * Requires the code and code verifier from the Pushed Authorization Request
     */
    public async Task<SingpassResponseTokenApi> SendTokenRequestAsync(string code, string codeVerifier, ECDsa publicKey, ECDsa privateKey, bool? isAdmin = false, bool? isLogin = false, CancellationToken cancellationToken = default) {

        _logger.LogInformation("Creating Singpass Token request");

        // Must pick the same client as the PAR that produced the code. Passing a different isLogin
        // value sends a mismatched client id.
        string clientId = (isLogin != null && isLogin == true) ? _options.Login_ClientId : _options.ClientId;

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["grant_type"] = "authorization_code",
            ["client_id"] = clientId,
            ["redirect_uri"] = (isAdmin != null && isAdmin == true) ? _options.AdminCallbackUrl : _options.TokenCallbackUrl,
            ["client_assertion_type"] = _options.ClientAssertionType,
            ["code_verifier"] = codeVerifier,
            ["code"] = code
        };

        _logger.LogDebug("Generating Singpass Assertion JWT...");
        // Generate Singpass JWT
        var ecdsa = GlobalUtility.LoadPrivateKey(_options.KeySigPath);
        // A new assertion is signed per request. It is not cached between calls.
        string jwt = GlobalUtility.GenerateJWTSignedToken(clientId, _options.Audience, _options.SigningKeyId, ecdsa);
        _logger.LogDebug("Generated Singpass JWT");

        parameters["client_assertion"] = jwt;

        _logger.LogDebug("Generating Singpass DPop JWT...");
        // The proof is signed with the caller's ephemeral pair from the PAR step, for POST to
        // TokenDPoPHTU. The key values it returns are discarded.
        var (dPopJwt, _, _) = GlobalUtility.GenerateEphemeralDPopJWTFromKey(publicKey, privateKey, _options.TokenDPoPHTU, "POST", null);
        _logger.LogDebug("Generated Singpass DPop JWT");


        using HttpRequestMessage message = new(HttpMethod.Post, _options.TokenEndpoint) {
            Content = new FormUrlEncodedContent(parameters)
        };

        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        message.Content.Headers.Add("DPoP", dPopJwt);
        _logger.LogDebug("Sending Token request");

        // The send is waited on with GetResult, so the method does not yield until the body read
        // below. Failures surface as the original exception, not an AggregateException.
        using var response = _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode) {
            var error = response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();
            _logger.LogError("Token request failed with status code {StatusCode} and error {Error}", response.StatusCode, error);
            throw new SingpassException($"Token request failed with status code {response.StatusCode}", response.StatusCode, error);
        }

        _logger.LogDebug("Token request succeeded with status code {StatusCode}", response.StatusCode);

        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogDebug("Received token response");

        // Unlike the PAR call, a null deserialization result throws here.
        return JsonConvert.DeserializeObject<SingpassResponseTokenApi>(content) ??
            throw new SingpassException("Failed to deserialize token response.");
    }


    /* 
    * Formats and parses the actual response + JWT from Singpass for user information
    */
    public Task<SingpassUserInfo> SendUserInfoRequestAsync(string accessToken, ECDsa publicKey, ECDsa privateKey, CancellationToken cancellationToken = default) {

        _logger.LogInformation("Getting Singpass user profile for access token");

        // Validation runs after the first log line but before any proof is built. A null, empty or
        // whitespace token throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken, nameof(accessToken));
        // The access token hash is passed into the proof so the proof is tied to this specific
        // token.
        string ath = GlobalUtility.ComputeATH(accessToken);
        _logger.LogDebug("Computed ATH: {ATH}", ath);

        _logger.LogDebug("Generating Singpass DPop JWT...");
        var (dPopJwt, _, _) = GlobalUtility.GenerateEphemeralDPopJWTFromKey(publicKey, privateKey, _options.UserInfoDPoPHTU, "GET", ath);
        _logger.LogDebug("Generated Singpass DPop JWT");


        using var message = new HttpRequestMessage(HttpMethod.Get, _options.UserInfoEndpoint);

        // DPoP-bound tokens use the DPoP scheme instead of Bearer. The proof must also be sent in
        // its own header, below.
        message.Headers.Authorization = new AuthenticationHeaderValue("DPoP", accessToken);
        // Added to request headers because a GET here has no content.
        message.Headers.Add("DPoP", dPopJwt);

        _logger.LogDebug("Prepared Singpass user profile request");

        using var response = _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode) {
            var error = response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();
            _logger.LogError("Failed to retrieve Singpass user profile with status code {StatusCode} and error {Error}", response.StatusCode, error);
            throw new SingpassException("Failed to retrieve Singpass user profile.", response.StatusCode, error);
        }
        _logger.LogDebug("Retrieved Singpass user profile with status code {StatusCode}", response.StatusCode);

        var content = response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();

        _logger.LogInformation("Received user profile response");

        // The method is not async, so every exception above is thrown directly at the call rather
        // than stored in the returned task. The task is always already completed.
        return Task.FromResult(ReadUserInfo(content, _options.KeyEncPath, _logger));
    }

    /*
     * Decrypts the user profile JWE with the key at encryptionKeyPath and reads its person_info claim
     */
    internal static SingpassUserInfo ReadUserInfo(string content, string encryptionKeyPath, ILogger logger) {

        logger.LogInformation("Loading private key for decrypting user profile");

        // The decryption key is read from its file per call and disposed when the method returns.
        using var ecdh = GlobalUtility.LoadECDHPrivateKey(encryptionKeyPath);
        logger.LogInformation("Decrypting user profile JWE");
        var jwtDecrypted = GlobalUtility.DecryptJweToJwt(ecdh, content);
        logger.LogInformation("Decryption result: Success={Success}, ErrorMessage={ErrorMessage}", jwtDecrypted.Success, jwtDecrypted.ErrorMessage);
        logger.LogInformation("Decrypted user profile JWT");
        // A successful result is trusted to carry ParsedJwt, which is dereferenced with !.
        if (jwtDecrypted.Success) {

            jwtDecrypted.ParsedJwt!.Payload.TryGetValue("person_info", out object? personInfo);
            logger.LogDebug("Extracted person_info claim");

            // A missing claim and a claim whose value is null are both reported as missing.
            if (personInfo == null) {
                logger.LogError("person_info claim is missing in the decrypted JWT");
                throw new SingpassException("person_info claim is missing in the decrypted JWT.");
            }

            // The catch also wraps the SingpassException thrown inside this try. A null
            // deserialization result therefore ends up as the inner exception of "Failed to parse
            // person_info claim."
            try {
                string json = personInfo?.ToString() ?? throw new SingpassException("Failed to deserialize person_info claim.");
                return JsonConvert.DeserializeObject<SingpassUserInfo>(json) ?? throw new SingpassException("Failed to deserialize person_info claim.");
            } catch (Exception ex) {
                logger.LogError(ex, "Failed to parse person_info claim");
                throw new SingpassException("Failed to parse person_info claim.", ex);
            }
        } else {
            logger.LogError("Failed to decrypt user profile JWE: {ErrorMessage}", jwtDecrypted.ErrorMessage);
            // No status code is attached here. The decryption error text is appended to the
            // message.
            throw new SingpassException("Failed to decrypt user profile JWE: " + jwtDecrypted.ErrorMessage);
        }
    }

    /*
     * Fetches Singpass Status
     */
    public async Task<SingpassStatusResult> FetchSingpassStatus(CancellationToken cancellationToken = default) {
        // Delegates entirely to GlobalUtility using the configured StatusEndpoint and the shared
        // HttpClient.
        return await GlobalUtility.VerifySingpassStatus(_httpClient, _options.StatusEndpoint, cancellationToken);
    }

    // Same as normal PAR, but with login Scope, login Client ID and Authentication Context Type
    public Task<SingpassResponsePushedAuthorization> Login_SendPushedAuthorizationRequestAsync(bool? isAdmin = false, string? state = null, string? nonce = null, CancellationToken cancellationToken = default) {
        _logger.LogInformation("Creating LOGIN Singpass pushed authorization request");
        // Passing isLogin as true is what switches in the login client id and scope, and adds
        // authentication_context_type.
        return SendPushedAuthorizationRequestAsync(isAdmin, state, nonce, true, cancellationToken);
    }

    // Same as normal authorization URL, but with login Client ID
    public string Login_GenerateAuthorizationUrl(SingpassResponsePushedAuthorization response) {
        _logger.LogInformation("Generating LOGIN Singpass authorization url for state {State}", response.State);

        // The client id must match the one used in the login PAR. Otherwise the request_uri is
        // presented under a different client.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["client_id"] = _options.Login_ClientId,
            ["request_uri"] = response.RequestUri
        };

        var uri = GlobalUtility.BuildUrl(_options.AuthorizationEndpoint, parameters);

        _logger.LogInformation("Generated LOGIN Singpass authorization URL for state {State}: {AuthorizationUri}", response.State, uri);

        return uri;
    }

    // Same as normal token request, but with login Client ID
    public Task<SingpassResponseTokenApi> Login_SendTokenRequestAsync(string code, string codeVerifier, ECDsa publicKey, ECDsa privateKey, bool? isAdmin = false, CancellationToken cancellationToken = default) {
        _logger.LogInformation("Creating LOGIN Singpass Token request");
        // The same code verifier and ephemeral pair from the login PAR must be supplied.
        return SendTokenRequestAsync(code, codeVerifier, publicKey, privateKey, isAdmin, true, cancellationToken);
    }
}

/// <summary>
/// StatusCode and Error are set only by the HTTP constructor and stay null otherwise. In this
/// client, Error holds the raw response body of a failed request.
/// </summary>
public class SingpassException : Exception {
    public HttpStatusCode? StatusCode { get; }
    public string? Error { get; }
    public SingpassException(string message)
        : base(message) {
    }

    public SingpassException(string message, Exception innerException)
        : base(message, innerException) {
    }

    public SingpassException(string message, HttpStatusCode statusCode, string? error = null)
        : base(message) {
        StatusCode = statusCode;
        Error = error;
    }
}
