/*
 * Provides the signing and token helpers for the Corppass flow. It makes throwaway P-256 key pairs
 * and turns their public half into a JWK, then builds ES256 DPoP proofs that embed that JWK in the
 * header. It also signs an ES512 client assertion with a key loaded from a PEM file, hashes an
 * access token into the ath value, and decrypts and validates the ID token. Keys returned by
 * GenerateEphemeralDPopJWT can be passed to GenerateEphemeralDPopJWTFromKey, so later proofs carry
 * the same key.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using singpass_client.Models;

namespace singpass_client.Corppass;

public class CorppassUtility
{
    public static (ECDsa publicKey, ECDsa privateKey) GenerateEphemeralKeyPair()
    {
        // The private key object is returned as created, while the public one is a separate ECDsa
        // rebuilt from the exported X and Y only, so it cannot sign.
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicParams = ecdsa.ExportParameters(false);

        var publicKey = ECDsa.Create(publicParams);
        return (publicKey, ecdsa);
    }

    public static CorppassJsonWebKey GenerateEphemeralPublicJsonWebKey(ECDsa pubKey)
    {
        // Passing false leaves out the private scalar, so only the curve point is read.
        var publicParams = pubKey.ExportParameters(false);

        return new CorppassJsonWebKey
        {
            Kty = "EC",
            Crv = "P-256",
            X = Base64UrlEncode(publicParams.Q.X!),
            Y = Base64UrlEncode(publicParams.Q.Y!)
        };
    }

    private static string Base64UrlEncode(byte[] input)
    {
        var output = Convert.ToBase64String(input);
        // Turns Base64 into unpadded base64url: bytes FB FF give "+/8=", which becomes "-_8".
        output = output.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return output;
    }

    public static (string dpop, ECDsa publicKey, ECDsa privateKey) GenerateEphemeralDPopJWT(string htu, string? ath = null)
    {
        var (ephemeralPublicKey, ephemeralPrivateKey) = GenerateEphemeralKeyPair();
        var jwk = GenerateEphemeralPublicJsonWebKey(ephemeralPublicKey);
        var signinCredentials = new SigningCredentials(new ECDsaSecurityKey(ephemeralPrivateKey), "ES256");

        var payload = new[]
        {
            new Claim("iat", new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            new Claim("jti", Guid.NewGuid().ToString()),
            new Claim("htm", "POST"),
            new Claim("htu", htu)
        };
        // An ath claim is added only when an access-token hash is supplied; proofs without it
        // carry just iat, jti, htm and htu.
        if (ath is not null) payload = [.. payload, new Claim("ath", ath)];

        // No issuer, audience or expiry is set; iat and a fresh jti per call are the only time and
        // uniqueness fields.
        var jwt = new JwtSecurityToken(null, null, payload, null, null, signinCredentials);

        // The public JWK goes in the header so the receiver can check the signature with the key
        // the proof itself names.
        jwt.Header.Add("jwk", new Dictionary<string, object>() {
        { "kty", jwk.Kty },
        { "x", jwk.X },
        { "y", jwk.Y },
        { "crv", jwk.Crv }});

        // The token already has a typ header, and adding an existing key to the header dictionary
        // throws, so it is removed first.
        jwt.Header.Remove("typ");
        jwt.Header.Add("typ", "dpop+jwt");

        var handler = new JwtSecurityTokenHandler();
        var dpopToken = handler.WriteToken(jwt);
        return (dpopToken, ephemeralPublicKey, ephemeralPrivateKey);
    }

    /// <summary>
    /// Works like GenerateEphemeralDPopJWT but signs with the caller's key pair and allows an htm
    /// other than POST; the same key objects are handed back unchanged.
    /// </summary>
    public static (string dpop, ECDsa publicKey, ECDsa privateKey) GenerateEphemeralDPopJWTFromKey(
    ECDsa publicKey,
    ECDsa privateKey,
    string htu,
    string? ath = null,
    string htm = "POST")
    {
        // Export the public key as JWK
        var jwk = GenerateEphemeralPublicJsonWebKey(publicKey);

        var signingCredentials = new SigningCredentials(new ECDsaSecurityKey(privateKey), "ES256");

        var payload = new[]
        {
        new Claim("iat", new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
        new Claim("jti", Guid.NewGuid().ToString()),
        new Claim("htm", htm),
        new Claim("htu", htu)
    };

        if (ath is not null)
            payload = [.. payload, new Claim("ath", ath)];

        var jwt = new JwtSecurityToken(null, null, payload, null, null, signingCredentials);

        jwt.Header.Add("jwk", new Dictionary<string, object>
    {
        { "kty", jwk.Kty },
        { "x", jwk.X },
        { "y", jwk.Y },
        { "crv", jwk.Crv }
    });

        jwt.Header.Remove("typ");
        jwt.Header.Add("typ", "dpop+jwt");

        var handler = new JwtSecurityTokenHandler();
        var dpopToken = handler.WriteToken(jwt);

        return (dpopToken, publicKey, privateKey);
    }

    public static string GenerateJWTSignedToken(CorppassOptions options, ECDsa key)
    {
        var securityKey = new ECDsaSecurityKey(key)
        {
            KeyId = options.SigningKeyId
        };

        // ES512 is the JWA name for ECDSA on P-521 with SHA-512, so the loaded key must be on that
        // curve.
        var signinCredentials = new SigningCredentials(securityKey, "ES512");

        var payload = new[]
        {
            new Claim("sub", options.ClientId),
            new Claim("iat", new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            new Claim("jti", Guid.NewGuid().ToString())
        };

        // The assertion expires two minutes after creation, with ClientId as issuer and Audience
        // (empty unless configured) as audience.
        var jwt = new JwtSecurityToken(options.ClientId, options.Audience, payload, null, DateTime.UtcNow.AddMinutes(2), signinCredentials);
        return new JwtSecurityTokenHandler().WriteToken(jwt);
    }

    public static ECDsa LoadPrivateKey(string path)
    {
        var pem = File.ReadAllText(path);
        var ecdsa = ECDsa.Create();
        // The curve and key come entirely from the PEM text; the read or the import throws if the
        // file is missing or holds no usable key.
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }

    public static string ComputeATH(string accessToken)
    {
        var encodedToken = System.Text.Encoding.UTF8.GetBytes(accessToken);
        var tokenHash = System.Security.Cryptography.SHA256.HashData(encodedToken);
        // A SHA-256 digest is 32 bytes, so the result is always 43 base64url characters.
        return Base64UrlEncode(tokenHash);
    }

    public static Jwk FetchJwkFromCorppass(string corppassJwksUrl, string corppassJwkKid)
    {
        // A new JWKS client is built on every call, and the key is chosen by kid.
        var jwksClient = new CorppassJwksClient(corppassJwksUrl);
        return jwksClient.GetJwkByKid(corppassJwkKid);
    }

    public static JwtSecurityToken DecryptIDToken(string encryptedIdToken, ECDsa privateEncKey, Jwk corppassJwk,
        string issuer, string audience)
    {
        // The outer layer is a JWE opened with ECDH-ES key agreement plus A256KW key wrap and
        // A256GCM content encryption, using the private encryption key.
        var decryptedIdToken = Jose.JWT.DecodeBytes(encryptedIdToken, privateEncKey, Jose.JweAlgorithm.ECDH_ES_A256KW, Jose.JweEncryption.A256GCM);

        var idToken = Encoding.UTF8.GetString(decryptedIdToken);

        var idTokenHandler = new JwtSecurityTokenHandler();
        // The decrypted payload must itself be a compact JWT before its signature is checked.
        if (!idTokenHandler.CanReadToken(idToken))
            throw new InvalidOperationException("Decrypted ID token is not a valid JWT.");
        var signingKey = new JsonWebKey
        {
            Kid = corppassJwk.Kid, Kty = corppassJwk.Kty, Crv = corppassJwk.Crv, X = corppassJwk.X, Y = corppassJwk.Y
        };
        // Only signing key, issuer and audience are set; lifetime and other checks keep the
        // handler's defaults, and ValidateToken throws on any failure.
        var parameters = new TokenValidationParameters
        {
            IssuerSigningKey = signingKey, ValidIssuer = issuer, ValidAudience = audience
        };
        idTokenHandler.ValidateToken(idToken, parameters, out var validatedToken);
        return (JwtSecurityToken)validatedToken;
    }
}
