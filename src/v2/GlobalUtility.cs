using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using singpass_client.Corppass;
using singpass_client.v2.corppass;
using singpass_client.v2.singpass;

namespace singpass_client.v2;

/// <summary>
/// Shared helpers of the Singpass and Corppass clients: PKCE, state and nonce, DPoP proofs, client
/// assertions, key loading, JWE decryption and the status check. Where CorppassUtility already does
/// the work, it is called.
/// </summary>
public static class GlobalUtility
{
    private static readonly TimeSpan SingaporeOffset = TimeSpan.FromHours(8);

    public static string GenerateState() => RandomBase64Url(32);

    public static string GenerateNonce() => RandomBase64Url(32);

    /// <summary>
    /// 32 random bytes, base64url: a 43-character verifier, as RFC 7636 asks.
    /// </summary>
    public static string GenerateCodeVerifier() => RandomBase64Url(32);

    /// <summary>
    /// The S256 challenge: base64url of the SHA-256 of the verifier's ASCII bytes.
    /// </summary>
    public static string ComputeCodeChallenge(string codeVerifier) =>
        Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

    public static (string dpop, ECDsa publicKey, ECDsa privateKey) GenerateEphemeralDPopJWT(string htu, string? ath = null) =>
        CorppassUtility.GenerateEphemeralDPopJWT(htu, ath);

    public static (string dpop, ECDsa publicKey, ECDsa privateKey) GenerateEphemeralDPopJWTFromKey(
        ECDsa publicKey, ECDsa privateKey, string htu, string htm = "POST", string? ath = null) =>
        CorppassUtility.GenerateEphemeralDPopJWTFromKey(publicKey, privateKey, htu, ath, htm);

    public static ECDsa LoadPrivateKey(string path) => CorppassUtility.LoadPrivateKey(path);

    /// <summary>
    /// Loads the encryption private key (PEM) for ECDH-ES key agreement.
    /// </summary>
    public static ECDiffieHellman LoadECDHPrivateKey(string path)
    {
        var ecdh = ECDiffieHellman.Create();
        ecdh.ImportFromPem(File.ReadAllText(path));
        return ecdh;
    }

    public static string GenerateJWTSignedToken(string clientId, string audience, string keyId, ECDsa key) =>
        CorppassUtility.GenerateJWTSignedToken(
            new Corppass.CorppassOptions { ClientId = clientId, Audience = audience, SigningKeyId = keyId }, key);

    /// <summary>
    /// Appends the query to the endpoint, each name and value escaped; null values are sent empty.
    /// </summary>
    public static string BuildUrl(string endpoint, IEnumerable<KeyValuePair<string, string?>> query)
    {
        var pairs = query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty));
        return endpoint + (endpoint.Contains('?') ? "&" : "?") + string.Join("&", pairs);
    }

    public static string ComputeATH(string accessToken) => CorppassUtility.ComputeATH(accessToken);

    /// <summary>
    /// Decrypts a compact JWE with the given key and reads the JWT inside. A failure is reported in
    /// the result (Success false, ErrorMessage, Exception), not thrown.
    /// </summary>
    public static InternalJWTResult DecryptJweToJwt(ECDiffieHellman key, string jwe)
    {
        try
        {
            var jwtString = Jose.JWT.Decode(jwe, key);
            var parsed = new JwtSecurityTokenHandler().ReadJwtToken(jwtString);
            return new InternalJWTResult
            {
                Success = true,
                JwtString = jwtString,
                ParsedJwt = parsed,
                Claims = parsed.Payload.ToDictionary(c => c.Key, c => c.Value),
                Subject = parsed.Subject ?? string.Empty,
                Issuer = parsed.Issuer ?? string.Empty,
                Audience = string.Join(" ", parsed.Audiences),
                IssuedAt = parsed.IssuedAt,
                ExpiresAt = parsed.ValidTo
            };
        }
        catch (Exception ex)
        {
            return new InternalJWTResult { Success = false, ErrorMessage = ex.Message, Exception = ex };
        }
    }

    /// <summary>
    /// Maps a Corppass userinfo JWT onto CorppassIDToken: the user's fields from
    /// <c>sub_type</c> and <c>sub_attributes</c> (name, identity_number, identity_coi,
    /// account_type), the entity's from <c>entity_info</c> (entity_name, entity_type,
    /// entity_reg_number, entity_coi, entity_uen_status). The entity type is read by its name.
    /// </summary>
    public static CorppassIDToken ParseCorppassEntityInfo(JwtSecurityToken? jwt)
    {
        ArgumentNullException.ThrowIfNull(jwt);
        var claims = JObject.Parse(jwt.Payload.SerializeToJson());
        var user = claims["sub_attributes"];
        var entity = claims["entity_info"];
        return new CorppassIDToken
        {
            Subtype = (string?)claims["sub_type"],
            Name = (string?)user?["name"],
            IdentityNumber = (string?)user?["identity_number"],
            IdentityCOI = (string?)user?["identity_coi"],
            AccountType = (string?)user?["account_type"],
            EntityName = (string?)entity?["entity_name"],
            EntityType = entity?["entity_type"]?.ToObject<CorppassEntityType>() ?? default,
            EntityRegNumber = (string?)entity?["entity_reg_number"],
            EntityCOI = (string?)entity?["entity_coi"],
            EntityUENStatus = (string?)entity?["entity_uen_status"]
        };
    }

    /// <summary>
    /// Reads the status page's index.json: operational when data.attributes.aggregate_state is
    /// "operational". LastUpdatedSGT is its updated_at in Singapore time; a failed call answers not
    /// operational.
    /// </summary>
    public static async Task<SingpassStatusResult> VerifySingpassStatus(
        HttpClient httpClient, string endpoint, CancellationToken cancellationToken = default)
    {
        var result = new SingpassStatusResult { CheckedAtUTC = DateTime.UtcNow };
        try
        {
            using var response = await httpClient.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return result;

            var attributes = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false))["data"]?["attributes"];
            result.IsOperational = (string?)attributes?["aggregate_state"] == "operational";
            var updatedAt = attributes?["updated_at"]?.ToObject<DateTimeOffset?>();
            if (updatedAt != null) result.LastUpdatedSGT = updatedAt.Value.ToOffset(SingaporeOffset).DateTime;
        }
        catch (Exception ex) when (ex is HttpRequestException or Newtonsoft.Json.JsonException or TaskCanceledException)
        {
            result.IsOperational = false;
        }
        return result;
    }

    private static string RandomBase64Url(int bytes) => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(bytes));
}
