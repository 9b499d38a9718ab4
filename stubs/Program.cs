// A stand-in for the Singpass and Corppass sign-in services, not the services themselves: it lets
// the library's own code run end to end on this machine. It keeps pushed requests, codes and tokens
// in memory, answers with the made-up person and entity of data/, signs with a key it makes at
// start, and encrypts for the client's public key at the path that ClientEncryptionPublicKeyPath
// names. Start it with: dotnet run --project stubs -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Jose;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var here = builder.Environment.ContentRootPath;

var clientEncryptionKey = ECDiffieHellman.Create();
clientEncryptionKey.ImportFromPem(File.ReadAllText(Path.Combine(here, app.Configuration["ClientEncryptionPublicKeyPath"]!)));
var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var signingKid = "stand-in-" + Guid.NewGuid().ToString("N")[..8];
var startedAt = DateTimeOffset.UtcNow;

var pushedRequests = new ConcurrentDictionary<string, Dictionary<string, string>>();
var grants = new ConcurrentDictionary<string, Dictionary<string, string>>();
var accessTokens = new ConcurrentDictionary<string, string>();

foreach (var service in new[] { "singpass", "corppass" })
{
    app.MapPost($"/{service}/par", async (HttpRequest request) =>
    {
        var form = (await request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
        // Only the presence of a DPoP header and a client_assertion is checked; neither is
        // verified here, whereas the real services check the assertion's signature and the DPoP
        // proof.
        if (!request.Headers.ContainsKey("DPoP") || !form.ContainsKey("client_assertion"))
            return OAuthError("invalid_request", "a DPoP header and a client_assertion are needed");

        var requestUri = "urn:ietf:params:oauth:request_uri:" + Fresh();
        pushedRequests[requestUri] = form;
        return Results.Json(new { request_uri = requestUri, expires_in = 60 }, statusCode: 201);
    });

    // Stands in for the person who signs in: the code goes back to the pushed redirect_uri.
    app.MapGet($"/{service}/authorize", (HttpRequest request) =>
    {
        var query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        var pushed = query.TryGetValue("request_uri", out var requestUri)
            ? pushedRequests.TryRemove(requestUri, out var form) ? form : null
            : query;
        if (pushed == null || pushed.GetValueOrDefault("client_id") != query.GetValueOrDefault("client_id"))
            return OAuthError("invalid_request", "unknown request_uri or client_id");

        var code = Fresh();
        grants[code] = pushed;
        var state = Uri.EscapeDataString(pushed.GetValueOrDefault("state", ""));
        return Results.Redirect($"{pushed["redirect_uri"]}?code={code}&state={state}");
    });

    app.MapPost($"/{service}/token", async (HttpRequest request) =>
    {
        var form = (await request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
        // The code and PKCE verifier are checked, but the client assertion is not, unlike the real
        // token endpoints, which verify it.
        if (!grants.TryRemove(form.GetValueOrDefault("code", ""), out var grant))
            return OAuthError("invalid_grant", "unknown or used code");
        var challenge = Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form.GetValueOrDefault("code_verifier", ""))));
        if (challenge != grant.GetValueOrDefault("code_challenge"))
            return OAuthError("invalid_grant", "code_verifier does not match code_challenge");

        var accessToken = Fresh();
        accessTokens[accessToken] = service;
        var idToken = new JsonObject { ["aud"] = grant["client_id"], ["nonce"] = grant.GetValueOrDefault("nonce", "") };
        return Results.Json(new
        {
            access_token = accessToken,
            token_type = request.Headers.ContainsKey("DPoP") ? "DPoP" : "Bearer",
            id_token = Encrypt(Sign(service, idToken)),
            expires_in = 600,
            scope = grant.GetValueOrDefault("scope", "")
        });
    });

    app.MapGet($"/{service}/userinfo", (HttpRequest request) =>
    {
        var authorization = request.Headers.Authorization.ToString().Split(' ', 2);
        if (authorization.Length != 2 || !accessTokens.TryGetValue(authorization[1], out var issuedBy) || issuedBy != service)
            return Results.Json(new { error = "invalid_token" }, statusCode: 401);

        var claims = service == "singpass"
            ? new JsonObject { ["person_info"] = Data("singpass-person.json") }
            : Data("corppass-entity.json").AsObject();
        var signed = Sign(service, claims);
        return Results.Text(service == "corppass" && authorization[0] == "Bearer" ? signed : Encrypt(signed), "application/jwt");
    });
}

app.MapGet("/singpass/status/index.json", () => Results.Json(new
{
    data = new { attributes = new { aggregate_state = "operational", updated_at = startedAt.ToString("o") } }
}));

app.MapGet("/corppass/.well-known/keys", () =>
{
    var point = signingKey.ExportParameters(false).Q;
    return Results.Json(new
    {
        keys = new[]
        {
            new { kid = signingKid, kty = "EC", crv = "P-256", use = "sig", alg = "ES256", x = Base64Url.Encode(point.X), y = Base64Url.Encode(point.Y) }
        }
    });
});

app.Run();

string Fresh() => Base64Url.Encode(RandomNumberGenerator.GetBytes(24));

IResult OAuthError(string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: 400);

JsonNode Data(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(here, "data", name)))!;

string Sign(string service, JsonObject claims)
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    claims["iss"] = $"stand-in/{service}";
    claims["sub"] = "stand-in-user";
    claims["iat"] = now;
    claims["exp"] = now + 600;
    return JWT.Encode(claims.ToJsonString(), signingKey, JwsAlgorithm.ES256,
        new Dictionary<string, object> { ["kid"] = signingKid });
}

string Encrypt(string jwt) =>
    JWT.Encode(jwt, clientEncryptionKey, JweAlgorithm.ECDH_ES_A256KW, JweEncryption.A256GCM,
        extraHeaders: new Dictionary<string, object> { ["cty"] = "JWT" });
