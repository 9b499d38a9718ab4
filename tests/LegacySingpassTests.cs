/*
 * Checks the earlier Singpass client resolved with Settings.Singpass. The sign-in URL is built
 * with no call to the service, and the code exchange sends a signed assertion and the verifier
 * without DPoP. The profile comes from an encrypted answer fetched with a Bearer token, and a
 * failed answer becomes a SingpassException.
 */
using System.Net;
using System.Web;
using singpass_client.Singpass;
using singpass_client.SingpassExtensions;
using singpass_client.v2.singpass;
using Xunit;
using ISingpassClient = singpass_client.Singpass.ISingpassClient;

namespace singpass_client.Tests;

public class LegacySingpassTests
{
    private static ISingpassClient Client(FakeService service) =>
        Container.Resolve<ISingpassClient>(s => s.AddSingpassClient(Settings.Singpass), service);

    [Fact]
    public async Task SignInRequestIsAUrlWithTheChallengeOfTheReturnedVerifier()
    {
        var service = FakeService.Answering("");

        var request = await Client(service).CreateAuthorizationRequestAsync("s1", "n1");

        var url = new Uri(request.AuthorizationUrl);
        var query = HttpUtility.ParseQueryString(url.Query);
        Assert.Equal("https://sp.test/auth", url.GetLeftPart(UriPartial.Path));
        Assert.Equal((Container.S256(request.CodeVerifier), "S256"), (query["code_challenge"], query["code_challenge_method"]));
        Assert.Equal(("s1", "n1", "client", Settings.Callback), (query["state"], query["nonce"], query["client_id"], query["redirect_uri"]));
        // The scope is compared with a fresh SingpassOptions, so the test relies on
        // Settings.Singpass leaving PARScope at its default.
        Assert.Equal(new SingpassOptions().PARScope, query["scope"]);
        // No request reaches the fake service, since the URL is built locally.
        Assert.Empty(service.Calls);
    }

    [Fact]
    public async Task CodeExchangeSendsTheVerifierAndASignedAssertionWithoutDPoP()
    {
        var service = FakeService.Answering(new { access_token = "at", token_type = "Bearer", expires_in = 600 });

        var token = await Client(service).ExchangeCodeAsync("code1", "verifier1", Keys.SigningPath);

        Assert.Equal(("at", "Bearer"), (token.AccessToken, token.TokenType));
        Assert.Equal(("code1", "verifier1", "client"), (service.Form["code"], service.Form["code_verifier"], service.Form["client_id"]));
        Container.Verified(service.Form["client_assertion"]!, Keys.Signing);
        Assert.False(service.Request.Content!.Headers.Contains("DPoP") || service.Request.Headers.Contains("DPoP"));
        // The token request goes to the configured endpoint as is, with no query added.
        Assert.Equal("https://sp.test/token", service.Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task UserProfileIsFetchedWithBearerAndDecryptedWithTheGivenKey()
    {
        // The fake answer is an encrypted JWT whose person_info claim holds Settings.Person, the
        // claim that GetUserProfileAsync reads.
        var service = FakeService.Answering(Container.Encrypted(new { sub = "u1", person_info = Settings.Person }));

        var person = await Client(service).GetUserProfileAsync("at", Keys.EncryptionPath);

        Assert.Equal(("TAN AH KOW", "T1234567A"), (person.Name!.Value, person.ChildrenBirthRecords!.Single().NRIC.Value));
        Assert.Equal(("Bearer at", "https://sp.test/userinfo"), (service.Request.Headers.Authorization!.ToString(), service.Request.RequestUri!.ToString()));
    }

    [Fact]
    public async Task NonSuccessAnswerBecomesASingpassException()
    {
        var service = FakeService.Answering("""{"error":"invalid_token"}""", HttpStatusCode.Unauthorized);

        var error = await Assert.ThrowsAsync<SingpassException>(() => Client(service).GetUserProfileAsync("at", Keys.EncryptionPath));

        // The exception keeps the 401 status and the raw body text, unparsed.
        Assert.Equal((HttpStatusCode.Unauthorized, """{"error":"invalid_token"}"""), (error.StatusCode, error.Error));
    }
}
