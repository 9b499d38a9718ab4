/*
 * Checks the v2 Corppass client against a FakeService that records one request and answers with a
 * fixed body. Each test resolves a fresh client from a container built with Settings.Corppass and
 * that service, calls one method, then inspects the recorded form, headers and signed tokens.
 * Signatures of client assertions and DPoP proofs are verified with the test signing key or with
 * the ephemeral public key involved.
 */
using singpass_client.Corppass;
using singpass_client.SingpassExtensions;
using singpass_client.v2.corppass;
using Xunit;
using ICorppassClient = singpass_client.v2.corppass.ICorppassClient;

namespace singpass_client.Tests;

public class CorppassClientTests
{
    private static ICorppassClient Client(FakeService service) =>
        Container.Resolve<ICorppassClient>(s => s.AddCorppassClient(Settings.Corppass), service);

    [Fact]
    public async Task PushedRequestSendsTheChallengeAndAnAssertionForThePushedEndpoint()
    {
        var service = FakeService.Answering(new { request_uri = "urn:cp:1", expires_in = 60 });

        var result = await Client(service).SendPushedAuthorizationRequestAsync();

        var form = service.Form;
        Assert.Equal(Container.S256(result.CodeVerifier), form["code_challenge"]);
        Assert.Equal(("corp-client", "openid authinfo tpauthinfo", result.State, result.Nonce),
            (form["client_id"], form["scope"], form["state"], form["nonce"]));
        // The assertion's aud is the endpoint it is sent to: the pushed endpoint here, and the
        // token endpoint in the token test.
        Assert.Equal("https://cp.test/par", Container.Verified(form["client_assertion"]!, Keys.Signing)["aud"].ToString());
        var (publicKey, _) = Container.Restore(result.PublicEphemeralKey!, result.PrivateEphemeralKey!);
        // On the POST requests the DPoP proof is read from the content headers, while for the
        // userinfo GET it is read from the request headers.
        Container.Verified(service.Request.Content!.Headers.GetValues("DPoP").Single(), publicKey);
        Assert.Equal("urn:cp:1", result.RequestUri);
    }

    [Fact]
    public void SignInUrlCarriesTheClientAndTheRequestUri()
    {
        var url = Client(FakeService.Answering("")).GenerateAuthorizationUrl(new CorppassResponsePushedAuthorization { RequestUri = "urn:cp:1" });

        // The request_uri is percent-encoded, so "urn:cp:1" becomes "urn%3Acp%3A1".
        Assert.Equal("https://cp.test/auth?client_id=corp-client&request_uri=urn%3Acp%3A1", url);
    }

    [Fact]
    public async Task TokenRequestIsProvedWithTheGivenPair()
    {
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();
        var service = FakeService.Answering(new { access_token = "at", token_type = "DPoP", id_token = "idt", expires_in = 600 });

        var token = await Client(service).SendTokenRequestAsync("code1", "verifier1", publicKey, privateKey);

        Assert.Equal(("at", "idt"), (token.AccessToken, token.IdToken));
        Assert.Equal(("code1", "verifier1"), (service.Form["code"], service.Form["code_verifier"]));
        Assert.Equal("https://cp.test/token", Container.Verified(service.Form["client_assertion"]!, Keys.Signing)["aud"].ToString());
        var proof = Container.Verified(service.Request.Content!.Headers.GetValues("DPoP").Single(), publicKey);
        Assert.Equal("https://cp.test/token", proof["htu"].ToString());
    }

    [Fact]
    public async Task UserInfoIsDecryptedIntoTheEntity()
    {
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();
        var service = FakeService.Answering(Container.Encrypted(Settings.Entity));

        var profile = await Client(service).SendUserInfoRequestAsync("at", publicKey, privateKey);

        // The decrypted entity's type string is read into CorppassEntityType, here NON_UEN.
        Assert.Equal(("LIM AH MUI", "S7654321A", "user"), (profile.Name, profile.IdentityNumber, profile.Subtype));
        Assert.Equal(("ACME PTE LTD", CorppassEntityType.NON_UEN, "MY"), (profile.EntityName, profile.EntityType, profile.EntityCOI));
        Assert.Equal("DPoP at", service.Request.Headers.Authorization!.ToString());
        var proof = Container.Verified(service.Request.Headers.GetValues("DPoP").Single(), publicKey);
        // The proof names the GET method and binds the access token through ath, the S256 hash of
        // "at".
        Assert.Equal(("GET", Container.S256("at")), (proof["htm"].ToString(), proof["ath"].ToString()));
    }
}
