/*
 * Checks the rules every client shares: empty settings fail validation, all registrations can live
 * in one container, and failures surface as each client's own exception. Clients are resolved
 * through Container together with a FakeService, which supplies the answer and records any calls.
 * Three clients are compared side by side in most tests: Singpass, Corppass v2 and legacy
 * Corppass. Whatever passes for one is expected to hold for the others.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using singpass_client.Corppass;
using singpass_client.SingpassExtensions;
using singpass_client.v2.singpass;
using Xunit;
using CorppassExceptionV2 = singpass_client.v2.corppass.CorppassException;
using ICorppassClientV2 = singpass_client.v2.corppass.ICorppassClient;

namespace singpass_client.Tests;

/// <summary>
/// The settings validators, and the error paths that the jobs rest on.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// Answers with an empty body. It is only handed in where resolution fails before any request
    /// is sent.
    /// </summary>
    private static readonly FakeService Unused = FakeService.Answering("");

    /// <summary>
    /// Each row holds a registration with nothing configured, the client type whose resolution
    /// builds the options, and the expected missing names in order. The legacy Corppass client
    /// requires only three of them.
    /// </summary>
    public static TheoryData<Action<IServiceCollection>, Type, string[]> EmptySettings => new()
    {
        { s => s.AddSingpassClient(_ => { }), typeof(ISingpassClient),
            ["ClientId", "PAREndpoint", "PARCallbackUrl", "PARDPoPHTU", "AuthorizationEndpoint", "TokenCallbackUrl", "TokenEndpoint", "TokenDPoPHTU"] },
        { s => s.AddCorppassClient(_ => { }), typeof(ICorppassClientV2),
            ["ClientId", "PAREndpoint", "PARCallbackUrl", "PARDPoPHTU", "AuthorizationEndpoint", "TokenCallbackUrl", "TokenEndpoint", "TokenDPoPHTU"] },
        { s => s.AddCorppassLegacyClients(_ => { }), typeof(ICorppassClientV1),
            ["ClientId", "PAREndpoint", "TokenCallbackUrl"] },
    };

    [Theory]
    [MemberData(nameof(EmptySettings))]
    public void ValidatorReportsEveryMissingSettingTogether(Action<IServiceCollection> register, Type client, string[] missing)
    {
        // The settings are checked when the client is built, so merely resolving it throws
        // OptionsValidationException.
        var error = Assert.Throws<OptionsValidationException>(() => Container.Resolve<object>(s =>
        {
            register(s);
            // Forwards object to the row's client type, so a single Resolve<object> call works for
            // every row.
            s.AddTransient(typeof(object), p => p.GetRequiredService(client));
        }, Unused));

        // The sequences must match exactly and in order. This proves one exception lists every
        // missing setting, each as "<name> is required.", rather than stopping at the first.
        Assert.Equal(missing.Select(m => $"{m} is required."), error.Failures);
    }

    [Fact]
    public void AllRegistrationsTogetherResolveEveryClient()
    {
        // All three registrations go into one collection, so any clash between them would surface
        // as a missing or broken client.
        var provider = new ServiceCollection().AddLogging()
            .AddSingpassClient(Settings.Singpass).AddCorppassClient(Settings.Corppass).AddCorppassLegacyClients(Settings.CorppassLegacy)
            .BuildServiceProvider();

        // Both the current interfaces and the ones from the older namespaces must resolve.
        Assert.All(new[] { typeof(ISingpassClient), typeof(Singpass.ISingpassClient), typeof(ICorppassClientV2), typeof(ICorppassClient), typeof(ICorppassClientV1) },
            type => Assert.NotNull(provider.GetRequiredService(type)));
    }

    [Fact]
    public async Task NonSuccessAnswerBecomesTheClientsExceptionWithStatusAndBody()
    {
        // A 400 answer whose body is a JSON error, shared by all three clients.
        var refusal = FakeService.Answering("""{"error":"invalid_grant"}""", HttpStatusCode.BadRequest);
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();

        var singpass = await Assert.ThrowsAsync<SingpassException>(() =>
            Container.Resolve<ISingpassClient>(s => s.AddSingpassClient(Settings.Singpass), refusal).SendPushedAuthorizationRequestAsync());
        var corppass = await Assert.ThrowsAsync<CorppassExceptionV2>(() =>
            Container.Resolve<ICorppassClientV2>(s => s.AddCorppassClient(Settings.Corppass), refusal)
                .SendTokenRequestAsync("c", "v", publicKey, privateKey));
        var legacy = await Assert.ThrowsAsync<CorppassException>(() =>
            Container.Resolve<ICorppassClientV1>(s => s.AddCorppassLegacyClients(Settings.CorppassLegacy), refusal).GetUserProfileAsync("at"));

        // Each exception must carry the status code and the raw body unchanged.
        Assert.All(new (HttpStatusCode?, string?)[] { (singpass.StatusCode, singpass.Error), (corppass.StatusCode, corppass.Error), (legacy.StatusCode, legacy.Error) },
            e => Assert.Equal((HttpStatusCode.BadRequest, """{"error":"invalid_grant"}"""), e));
    }

    [Fact]
    public async Task AnAnswerThatDoesNotDecryptFails()
    {
        // The body has five dot-separated parts, the shape of a compact JWE, but it is not one.
        var garbled = FakeService.Answering("not.a.jwe.at.all");
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();

        var singpass = await Assert.ThrowsAsync<SingpassException>(() =>
            Container.Resolve<ISingpassClient>(s => s.AddSingpassClient(Settings.Singpass), garbled).SendUserInfoRequestAsync("at", publicKey, privateKey));
        var corppass = await Assert.ThrowsAsync<CorppassExceptionV2>(() =>
            Container.Resolve<ICorppassClientV2>(s => s.AddCorppassClient(Settings.Corppass), garbled).SendUserInfoRequestAsync("at", publicKey, privateKey));

        // Both clients word the failure the same way, so only the message prefix is checked.
        Assert.StartsWith("Failed to decrypt user profile JWE", singpass.Message);
        Assert.StartsWith("Failed to decrypt user profile JWE", corppass.Message);
    }

    [Fact]
    public async Task AnEmptyAccessTokenIsRefusedBeforeAnyCall()
    {
        var service = FakeService.Answering("");
        var (publicKey, privateKey) = CorppassUtility.GenerateEphemeralKeyPair();

        // Uses ThrowsAnyAsync, so derived types such as ArgumentNullException also pass. A blank
        // token and an empty token are both refused.
        await Assert.ThrowsAnyAsync<ArgumentException>(() =>
            Container.Resolve<ISingpassClient>(s => s.AddSingpassClient(Settings.Singpass), service).SendUserInfoRequestAsync(" ", publicKey, privateKey));
        await Assert.ThrowsAnyAsync<ArgumentException>(() =>
            Container.Resolve<ICorppassClientV2>(s => s.AddCorppassClient(Settings.Corppass), service).SendUserInfoRequestAsync("", publicKey, privateKey));
        // No recorded calls proves the token is checked before any HTTP request goes out.
        Assert.Empty(service.Calls);
    }

    [Fact]
    public async Task HttpTimeoutFromTheSettingsEndsASlowCall()
    {
        // The answer is held back for five seconds, far past the 50 ms timeout set below.
        var slow = new FakeService(_ => new HttpResponseMessage(HttpStatusCode.OK)) { Delay = TimeSpan.FromSeconds(5) };
        var client = Container.Resolve<ISingpassClient>(s => s.AddSingpassClient(o =>
        {
            Settings.Singpass(o);
            // Set after the shared settings so it overrides them.
            o.HttpTimeout = TimeSpan.FromMilliseconds(50);
        }), slow);

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendPushedAuthorizationRequestAsync());
    }
}
