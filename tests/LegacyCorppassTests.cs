/*
 * Checks the older Corppass clients registered by AddCorppassLegacyClients. These are the
 * DPoP-based ICorppassClient of singpass_client.Corppass, the ICorppassClientV1 that uses Bearer
 * tokens and plain forms, a JWKS client served by a local HttpListener, and ID token decryption.
 * Unlike the v2 client, these take key file paths per call, and the DPoP methods also take the
 * ephemeral pair explicitly. Each test resolves a fresh client bound to a FakeService that records
 * the request it gets.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using singpass_client.Corppass;
using singpass_client.SingpassExtensions;
using Xunit;

namespace singpass_client.Tests;

public class LegacyCorppassTests
{
    /// <summary>
    /// Generic so that one helper resolves either legacy interface from the same registration.
    /// </summary>
    private static T Client<T>(FakeService service) where T : notnull =>
        Container.Resolve<T>(s => s.AddCorppassLegacyClients(Settings.CorppassLegacy), service);

    [Fact]
    public async Task PushedRequestAndSignInUrl()
    {
        var service = FakeService.Answering(new { request_uri = "urn:old:1", expires_in = 60 });
        var client = Client<ICorppassClient>(service);

        // State, nonce and the signing key path are all given by the caller here.
        var result = await client.CreatePushedAuthorizationRequestAsync("s1", "n1", Keys.SigningPath);

        var form = service.Form;
        Assert.Equal(Container.S256(result.CodeVerifier), form["code_challenge"]);
        // authentication_context_message is not a call argument, so it comes from the client's
        // setup.
        Assert.Equal(("old-client", "s1", "n1", "Login as corporate user"),
            (form["client_id"], form["state"], form["nonce"], form["authentication_context_message"]));
        Container.Verified(form["client_assertion"]!, Keys.Signing);
        var (publicKey, _) = Container.Restore(result.PublicEphemeralKey!, result.PrivateEphemeralKey!);
        Container.Verified(service.Request.Content!.Headers.GetValues("DPoP").Single(), publicKey);
        // The sign-in URL has the same shape as the v2 client's: client_id plus the
        // percent-encoded request_uri.
        Assert.Equal("https://cp.test/auth?client_id=old-client&request_uri=urn%3Aold%3A1", client.GenerateAuthorizationUrl(result));
    }

    [Fact]
    public async Task CodeExchangeIsProvedWithTheGivenPair()
    {
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();
        var service = FakeService.Answering(new { access_token = "at", token_type = "DPoP", expires_in = 600 });

        var token = await Client<ICorppassClient>(service).ExchangeCodeAsync("code1", "verifier1", Keys.SigningPath, publicKey, privateKey);

        Assert.Equal("at", token.AccessToken);
        Assert.Equal(("code1", "verifier1"), (service.Form["code"], service.Form["code_verifier"]));
        Container.Verified(service.Request.Content!.Headers.GetValues("DPoP").Single(), publicKey);
    }

    [Fact]
    public async Task UserProfileIsFetchedWithDPoPAndDecrypted()
    {
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();
        var service = FakeService.Answering(Container.Encrypted(Settings.Entity));

        var profile = await Client<ICorppassClient>(service).GetUserProfileAsync("at", Keys.EncryptionPath, publicKey, privateKey);

        Assert.Equal(("ACME PTE LTD", v2.corppass.CorppassEntityType.NON_UEN), (profile.EntityName, profile.EntityType));
        Assert.Equal("DPoP at", service.Request.Headers.Authorization!.ToString());
        var proof = Container.Verified(service.Request.Headers.GetValues("DPoP").Single(), publicKey);
        // The userinfo proof's htu must equal the exact URI requested, besides the GET method and
        // the ath hash of the token.
        Assert.Equal(("GET", Container.S256("at"), service.Request.RequestUri!.ToString()),
            (proof["htm"].ToString(), proof["ath"].ToString(), proof["htu"].ToString()));
    }

    [Fact]
    public async Task V1TokenRequestSendsNoDPoPAndAFormWithItsCharset()
    {
        var service = FakeService.Answering(new { access_token = "at", token_type = "Bearer", expires_in = 600 });

        var token = await Client<ICorppassClientV1>(service).RetrieveTokenAsync("code1", "verifier1", Keys.SigningPath);

        Assert.Equal(("at", "Bearer"), (token.AccessToken, token.TokenType));
        // The V1 token form states its charset in the content type and carries no DPoP header on
        // the request or on its content.
        Assert.Equal("application/x-www-form-urlencoded; charset=utf-8", service.Request.Content!.Headers.ContentType!.ToString());
        Assert.False(service.Request.Content.Headers.Contains("DPoP") || service.Request.Headers.Contains("DPoP"));
        Assert.Equal(("code1", "verifier1"), (service.Form["code"], service.Form["code_verifier"]));
        Container.Verified(service.Form["client_assertion"]!, Keys.Signing);
    }

    [Fact]
    public async Task V1UserProfileIsASignedJwtFetchedWithBearer()
    {
        // The V1 profile answer is only signed, not encrypted, which is why no decryption key is
        // passed.
        var service = FakeService.Answering(Container.Signed(Settings.Entity));

        var profile = await Client<ICorppassClientV1>(service).GetUserProfileAsync("at");

        Assert.Equal(("LIM AH MUI", "ACME PTE LTD"), (profile.Name, profile.EntityName));
        Assert.Equal("Bearer at", service.Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public void JwksClientFindsTheKeyByKidAndNothingForAnUnknownKid()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The background loop answers every request with the same two-key set until the listener
        // stops.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = """{"keys":[{"kid":"k1","kty":"EC","crv":"P-256","x":"x1","y":"y1"},{"kid":"k2","kty":"EC","x":"x2"}]}"""u8.ToArray();
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var client = new CorppassJwksClient($"http://127.0.0.1:{port}/keys");

        // Lookup goes by kid alone: k2 is returned though it lacks crv and y, and k3, absent from
        // the set, gives null.
        Assert.Equal(("EC", "x2"), (client.GetJwkByKid("k2")!.Kty, client.GetJwkByKid("k2")!.X));
        Assert.Null(client.GetJwkByKid("k3"));
    }

    [Fact]
    public void IdTokenIsReturnedOnlyWhenTheServiceKeySignedItForThisClient()
    {
        var point = Keys.Service.ExportParameters(false).Q;
        // Built from the public point of Keys.Service, with X and Y base64url-encoded.
        var jwk = new Models.Jwk { Kty = "EC", Crv = "P-256", X = Jose.Base64Url.Encode(point.X), Y = Jose.Base64Url.Encode(point.Y) };
        var claims = new { sub = "u1", nonce = "n1", iss = "cp", aud = "old-client", exp = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() };
        var key = CorppassUtility.LoadPrivateKey(Keys.EncryptionPath);

        var idToken = CorppassUtility.DecryptIDToken(Container.Encrypted(claims), key, jwk, "cp", "old-client");

        Assert.Equal(("u1", "n1"), (idToken.Subject, idToken.Payload["nonce"].ToString()));
        // The same claims signed with a freshly made P-256 key fail validation, as does a correct
        // token checked against another audience; both throw a SecurityTokenException subtype.
        var signedByAnother = Container.Encrypted(claims, ECDsa.Create(ECCurve.NamedCurves.nistP256));
        Assert.ThrowsAny<SecurityTokenException>(() => CorppassUtility.DecryptIDToken(signedByAnother, key, jwk, "cp", "old-client"));
        Assert.ThrowsAny<SecurityTokenException>(() => CorppassUtility.DecryptIDToken(Container.Encrypted(claims), key, jwk, "cp", "another-client"));
    }

    private static int FreePort()
    {
        // Binding port 0 makes the OS pick a free port, which is released again before
        // HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
