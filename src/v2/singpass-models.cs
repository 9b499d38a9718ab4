/*
 * Data shapes for key and token handling. InternalJsonWebKey maps the kty, crv, x and y JSON
 * members through Newtonsoft attributes. InternalJWTResult carries the outcome of turning a token
 * string into a parsed JWT.
 */
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json;

namespace singpass_client.v2 {

    /// <summary>
    /// String members default to empty, so a missing JSON member reads as "" rather than null.
    /// </summary>
    public class InternalJsonWebKey {
        [JsonProperty("kty")]
        public string Kty { get; set; } = string.Empty;

        [JsonProperty("crv")]
        public string Crv { get; set; } = string.Empty;

        [JsonProperty("x")]
        public string X { get; set; } = string.Empty;

        [JsonProperty("y")]
        public string Y { get; set; } = string.Empty;
    }

    /// <summary>
    /// When Success is true, ReadUserInfo in SingpassClient dereferences ParsedJwt without a null
    /// check. On failure it reports ErrorMessage instead.
    /// </summary>
    public class InternalJWTResult {
        public bool Success { get; set; }
        public string JwtString { get; set; } = string.Empty;
        public JwtSecurityToken? ParsedJwt { get; set; }
        public Dictionary<string, object>? Claims { get; set; }
        public string Subject { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string Audience { get; set; } = string.Empty;
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public Exception? Exception { get; set; }
    }
}
