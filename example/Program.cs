// One short run of the library against the stand-in sign-in services of stubs/:
//   dotnet run --project example -- http://127.0.0.1:5080   (or set STANDIN_URL)
// STANDIN_KEYS names the folder of the client's keys (stubs/keys when run from the repository root).
using System.Security.Cryptography;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using singpass_client.SingpassExtensions;
using singpass_client.v2.corppass;
using singpass_client.v2.singpass;

var baseUrl = (args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("STANDIN_URL")
    ?? throw new ArgumentException("Give the stand-in's base URL as the argument or in STANDIN_URL.")).TrimEnd('/');
// The default is relative, so it is resolved against the working directory when the key files are
// read.
var keys = Environment.GetEnvironmentVariable("STANDIN_KEYS") ?? Path.Combine("stubs", "keys");
const string callback = "https://app.example/callback";

var services = new ServiceCollection().AddLogging();
services.AddSingpassClient(o =>
{
    o.ClientId = o.Login_ClientId = "example-singpass-client";
    o.PAREndpoint = o.PARDPoPHTU = $"{baseUrl}/singpass/par";
    // One callback serves every redirect; it is never fetched, because SignIn reads the code from
    // the redirect instead of following it.
    o.PARCallbackUrl = o.TokenCallbackUrl = o.AdminCallbackUrl = callback;
    o.AuthorizationEndpoint = $"{baseUrl}/singpass/authorize";
    o.TokenEndpoint = o.TokenDPoPHTU = $"{baseUrl}/singpass/token";
    o.UserInfoEndpoint = o.UserInfoDPoPHTU = $"{baseUrl}/singpass/userinfo";
    o.StatusEndpoint = $"{baseUrl}/singpass/status/index.json";
    o.KeySigPath = Path.Combine(keys, "sig_private_key.pem");
    o.KeyEncPath = Path.Combine(keys, "enc_private_key.pem");
});
services.AddCorppassClient(o =>
{
    o.ClientId = "example-corppass-client";
    o.PAREndpoint = o.PARDPoPHTU = $"{baseUrl}/corppass/par";
    o.PARCallbackUrl = o.TokenCallbackUrl = callback;
    o.AuthorizationEndpoint = $"{baseUrl}/corppass/authorize";
    o.TokenEndpoint = o.TokenDPoPHTU = $"{baseUrl}/corppass/token";
    o.UserInfoEndpoint = o.UserInfoDPoPHTU = $"{baseUrl}/corppass/userinfo";
    o.KeySigPath = Path.Combine(keys, "sig_private_key.pem");
    o.KeyEncPath = Path.Combine(keys, "enc_private_key.pem");
});
var provider = services.BuildServiceProvider();
using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

try
{
    var singpass = provider.GetRequiredService<ISingpassClient>();
    var pushed = await singpass.SendPushedAuthorizationRequestAsync();
    var code = await SignIn(singpass.GenerateAuthorizationUrl(pushed));
    // The pushed response carries the ephemeral key pair as PEM text; the restored pair is given
    // to both the token call and the userinfo call, so every DPoP proof of this sign-in is made
    // with one key.
    var (publicKey, privateKey) = (Restore(pushed.PublicEphemeralKey), Restore(pushed.PrivateEphemeralKey));
    var token = await singpass.SendTokenRequestAsync(code, pushed.CodeVerifier, publicKey, privateKey);
    Console.WriteLine($"Singpass code {code}, {token.TokenType} access token {token.AccessToken}");

    var person = await singpass.SendUserInfoRequestAsync(token.AccessToken, publicKey, privateKey);
    var address = person.RegisteredAddress;
    Console.WriteLine($"Person: {person.Name?.Value}, NRIC {person.UINFIN?.Value}");
    Console.WriteLine($"Address: {address?.Block?.Value} {address?.Street?.Value} #{address?.Floor?.Value}-{address?.Unit?.Value}, "
        + $"{address?.Country?.Value} {address?.PostalCode?.Value}");
    foreach (var child in (person.ChildrenBirthRecords ?? []).Concat(person.SponsoredChildrenRecords ?? []))
        Console.WriteLine($"Child: {child.Name?.Value}, {child.NRIC?.Value}, born {child.DateOfBirth?.Value}");

    var status = await singpass.FetchSingpassStatus();
    Console.WriteLine($"Singpass status: {(status.IsOperational ? "operational" : "not operational")}, "
        + $"updated {status.LastUpdatedSGT:yyyy-MM-dd HH:mm} SGT");

    var corppass = provider.GetRequiredService<ICorppassClient>();
    var corpPushed = await corppass.SendPushedAuthorizationRequestAsync();
    var corpCode = await SignIn(corppass.GenerateAuthorizationUrl(corpPushed));
    // Corppass declares these PEM strings nullable, hence the null-forgiving operators that the
    // Singpass call does without.
    var (corpPublicKey, corpPrivateKey) = (Restore(corpPushed.PublicEphemeralKey!), Restore(corpPushed.PrivateEphemeralKey!));
    var corpToken = await corppass.SendTokenRequestAsync(corpCode, corpPushed.CodeVerifier, corpPublicKey, corpPrivateKey);
    Console.WriteLine($"Corppass code {corpCode}, {corpToken.TokenType} access token {corpToken.AccessToken}");

    var entity = await corppass.SendUserInfoRequestAsync(corpToken.AccessToken!, corpPublicKey, corpPrivateKey);
    Console.WriteLine($"Entity: {entity.EntityName}, {entity.EntityType} {entity.EntityRegNumber} ({entity.EntityUENStatus}), "
        + $"signed in as {entity.Name} ({entity.AccountType})");
    // Exit code 0 on success and 1 on a service error; other exceptions, such as the one SignIn
    // throws, are not caught here.
    return 0;
}
catch (SingpassException e)
{
    Console.WriteLine($"{e.Message} Status: {e.StatusCode}. Body: {e.Error}");
    return 1;
}
catch (CorppassException e)
{
    Console.WriteLine($"{e.Message} Status: {e.StatusCode}. Body: {e.Error}");
    return 1;
}

// Stands in for the browser: the stand-in answers the sign-in URL with a redirect that carries the code.
async Task<string> SignIn(string url)
{
    using var answer = await browser.GetAsync(url);
    // An answer with no Location is an error page, so its status and body go into the exception.
    var location = answer.Headers.Location
        ?? throw new InvalidOperationException($"Sign-in answered {(int)answer.StatusCode}: {await answer.Content.ReadAsStringAsync()}");
    return HttpUtility.ParseQueryString(location.Query)["code"]!;
}

static ECDsa Restore(string pem)
{
    // ImportFromPem replaces the key made by ECDsa.Create, curve included, with the one in the
    // PEM; text holding no PEM key throws.
    var key = ECDsa.Create();
    key.ImportFromPem(pem);
    return key;
}
