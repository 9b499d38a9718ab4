/*
 * Drives the Singpass v2 client against a fake service, then inspects what was sent and what came
 * back. It covers the pushed request, the sign-in URL, the token exchange, decrypted userinfo and
 * the status check. The pushed request returns a code verifier and an ephemeral key pair. The
 * caller must carry these into the token request, whose DPoP proof must verify under that same
 * public key.
 */
using System.Net;
using singpass_client.Corppass;
using singpass_client.SingpassExtensions;
using singpass_client.v2;
using singpass_client.v2.singpass;
using Xunit;

namespace singpass_client.Tests;

public class SingpassClientTests
{
    /// <summary>
    /// request_uri and expires_in are the fields read back into RequestUri and ExpiresIn.
    /// </summary>
    private static readonly object PushedAnswer = new { request_uri = "urn:req:1", expires_in = 60 };

    /// <summary>
    /// A new container per call, so each test step can have its own fake service.
    /// </summary>
    private static ISingpassClient Client(FakeService service) =>
        Container.Resolve<ISingpassClient>(s => s.AddSingpassClient(Settings.Singpass), service);

    [Fact]
    public async Task PushedRequestSendsTheChallengeOfTheReturnedVerifier()
    {
        var service = FakeService.Answering(PushedAnswer);

        var result = await Client(service).SendPushedAuthorizationRequestAsync(state: "s1", nonce: "n1");

        var form = service.Form;
        // The form carries the S256 challenge of the verifier returned to the caller, so the
        // verifier must match what was sent.
        Assert.Equal(Container.S256(result.CodeVerifier), form["code_challenge"]);
        Assert.Equal("client", form["client_id"]);
        // Compared with a fresh options object, so the default scope is what gets sent.
        Assert.Equal(new SingpassOptions().PARScope, form["scope"]);
        Assert.Equal(Settings.Callback, form["redirect_uri"]);
        // Only the login variant sends this field.
        Assert.Null(form["authentication_context_type"]);
        Assert.Equal(("s1", "n1", "urn:req:1", 60), (result.State, result.Nonce, result.RequestUri, result.ExpiresIn));
        // The ephemeral keys come back as strings and are restored to a pair to check the DPoP
        // proof.
        var (publicKey, _) = Container.Restore(result.PublicEphemeralKey, result.PrivateEphemeralKey);
        // On this POST, the DPoP proof is read from the content headers.
        var proof = Container.Verified(service.Request.Content!.Headers.GetValues("DPoP").Single(), publicKey);
        Assert.Equal("https://sp.test/par", proof["htu"].ToString());
        Container.Verified(form["client_assertion"]!, Keys.Signing);
    }

    [Fact]
    public async Task LoginPushedRequestUsesTheLoginClientAndTheAdminCallback()
    {
        var service = FakeService.Answering(PushedAnswer);

        // Passing isAdmin: true switches redirect_uri to AdminCallbackUrl.
        await Client(service).Login_SendPushedAuthorizationRequestAsync(isAdmin: true);

        var form = service.Form;
        Assert.Equal("login-client", form["client_id"]);
        Assert.Equal(new SingpassOptions().Login_PARScope, form["scope"]);
        Assert.Equal("APP_AUTHENTICATION_DEFAULT", form["authentication_context_type"]);
        Assert.Equal("https://app.test/admin", form["redirect_uri"]);
    }

    [Fact]
    public void SignInUrlCarriesTheClientAndTheRequestUri()
    {
        var client = Client(FakeService.Answering(""));
        var pushed = new SingpassResponsePushedAuthorization { RequestUri = "urn:req:1" };

        // The colons in the request URI are escaped, so urn:req:1 becomes urn%3Areq%3A1. The query
        // puts client_id before request_uri.
        Assert.Equal("https://sp.test/auth?client_id=client&request_uri=urn%3Areq%3A1", client.GenerateAuthorizationUrl(pushed));
        Assert.Equal("https://sp.test/auth?client_id=login-client&request_uri=urn%3Areq%3A1", client.Login_GenerateAuthorizationUrl(pushed));
    }

    [Fact]
    public async Task TokenRequestIsProvedWithThePairOfThePushedRequest()
    {
        // The first call yields the verifier and key pair. A second client with a new fake service
        // then shows that only these values link the two steps.
        var pushed = await Client(FakeService.Answering(PushedAnswer)).SendPushedAuthorizationRequestAsync();
        var (publicKey, privateKey) = Container.Restore(pushed.PublicEphemeralKey, pushed.PrivateEphemeralKey);
        var service = FakeService.Answering(new { access_token = "at", token_type = "DPoP", id_token = "idt", expires_in = 600 });

        var token = await Client(service).SendTokenRequestAsync("code1", pushed.CodeVerifier, publicKey, privateKey);

        Assert.Equal(("at", "DPoP", 600), (token.AccessToken, token.TokenType, token.ExpiresIn));
        Assert.Equal(("code1", pushed.CodeVerifier, "authorization_code"),
            (service.Form["code"], service.Form["code_verifier"], service.Form["grant_type"]));
        var proof = Container.Verified(service.Request.Content!.Headers.GetValues("DPoP").Single(), publicKey);
        // The token proof names the token endpoint and POST as its method.
        Assert.Equal(("https://sp.test/token", "POST"), (proof["htu"].ToString(), proof["htm"].ToString()));
    }

    [Fact]
    public async Task UserInfoIsDecryptedAndReadFromPersonInfo()
    {
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();
        // Container.Encrypted turns the payload into an encrypted answer that the client must
        // decrypt with the pair passed in.
        var service = FakeService.Answering(Container.Encrypted(new { sub = "u1", person_info = Settings.Person }));

        var user = await Client(service).SendUserInfoRequestAsync("at", publicKey, privateKey);

        Assert.Equal(("S1234567D", "TAN AH KOW", "460548"), (user.UINFIN!.Value, user.Name!.Value, user.RegisteredAddress!.PostalCode.Value));
        // The child's birth certificate number is exposed through the NRIC property.
        Assert.Equal("T1234567A", user.ChildrenBirthRecords!.Single().NRIC.Value);
        Assert.Equal("T7654321B", user.SponsoredChildrenRecords!.Single().NRIC.Value);
        // The access token is sent under the DPoP scheme rather than Bearer.
        Assert.Equal("DPoP at", service.Request.Headers.Authorization!.ToString());
        var proof = Container.Verified(service.Request.Headers.GetValues("DPoP").Single(), publicKey);
        // On the GET, the proof sits in the request headers. Its ath is the S256 hash of the
        // access token.
        Assert.Equal(("GET", Container.S256("at")), (proof["htm"].ToString(), proof["ath"].ToString()));
    }

    [Fact]
    public async Task StatusIsOperationalWhenTheAggregateStateSaysSo()
    {
        var service = FakeService.Answering(new
        {
            data = new { attributes = new { aggregate_state = "operational", updated_at = "2026-12-14T02:00:00Z" } }
        });

        var status = await Client(service).FetchSingpassStatus();

        Assert.True(status.IsOperational);
        // updated_at is read as UTC and shifted eight hours, so 02:00Z becomes 10:00 in
        // LastUpdatedSGT.
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), status.LastUpdatedSGT);
        Assert.Equal("https://status.test/index.json", service.Request.RequestUri!.ToString());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "major_outage")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "operational")]
    public async Task StatusIsNotOperationalOnAnotherStateOrAFailedCall(HttpStatusCode code, string state)
    {
        // In the 503 row the body still says operational. This shows a failed call counts as not
        // operational whatever the body says.
        var service = FakeService.Answering(new { data = new { attributes = new { aggregate_state = state } } }, code);

        Assert.False((await Client(service).FetchSingpassStatus()).IsOperational);
    }

    [Fact]
    public async Task UserInfoWithoutPersonInfoFails()
    {
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();
        var service = FakeService.Answering(Container.Encrypted(new { sub = "u1" }));

        var error = await Assert.ThrowsAsync<SingpassException>(() => Client(service).SendUserInfoRequestAsync("at", publicKey, privateKey));
        // When person_info is absent, the error message names it.
        Assert.Contains("person_info", error.Message);
    }
}
