using System.Net;
using System.Security.Cryptography;
using System.Web;
using Jose;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace singpass_client.Tests;

/// <summary>
/// The client's keys as PEM files, and the service's own signing key.
/// </summary>
internal static class Keys
{
    public static readonly ECDsa Signing = ECDsa.Create(ECCurve.NamedCurves.nistP521);
    public static readonly ECDiffieHellman Encryption = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    public static readonly ECDsa Service = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly string SigningPath = Write(Signing.ExportECPrivateKeyPem());
    public static readonly string EncryptionPath = Write(Encryption.ExportECPrivateKeyPem());

    private static string Write(string pem)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, pem);
        return path;
    }
}

/// <summary>
/// The primary handler of every client's HttpClient: records each request with its body and
/// answers as the service would.
/// </summary>
internal sealed class FakeService(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Calls { get; } = [];

    /// <summary>
    /// How long the service takes to answer; the wait ends when the caller cancels.
    /// </summary>
    public TimeSpan Delay { get; init; }

    public HttpRequestMessage Request => Calls.Single().Request;

    public System.Collections.Specialized.NameValueCollection Form => HttpUtility.ParseQueryString(Calls.Single().Body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Calls.Add((request, request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        await Task.Delay(Delay, cancellationToken);
        return answer(request);
    }

    public static FakeService Answering(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(_ => new HttpResponseMessage(status)
        {
            Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body))
        });
}

internal static class Container
{
    /// <summary>
    /// Registers as a caller does, swaps only the primary handler, and resolves T.
    /// </summary>
    public static T Resolve<T>(Action<IServiceCollection> register, FakeService service) where T : notnull
    {
        var services = new ServiceCollection().AddLogging();
        register(services);
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => service));
        return services.BuildServiceProvider().GetRequiredService<T>();
    }

    public static string Signed(object claims, ECDsa? signingKey = null) =>
        JWT.Encode(claims, signingKey ?? Keys.Service, JwsAlgorithm.ES256);

    public static string Encrypted(object claims, ECDsa? signingKey = null) =>
        JWT.Encode(Signed(claims, signingKey), Keys.Encryption, JweAlgorithm.ECDH_ES_A256KW, JweEncryption.A256GCM);

    /// <summary>
    /// The claims of a signed token, read only when its signature holds for the public key.
    /// </summary>
    public static Dictionary<string, object> Verified(string token, ECDsa publicKey) =>
        JWT.Decode<Dictionary<string, object>>(token, publicKey);

    public static (ECDsa PublicKey, ECDsa PrivateKey) Restore(string publicPem, string privatePem)
    {
        var publicKey = ECDsa.Create();
        publicKey.ImportFromPem(publicPem);
        var privateKey = ECDsa.Create();
        privateKey.ImportFromPem(privatePem);
        return (publicKey, privateKey);
    }

    public static string S256(string verifier) =>
        Base64Url.Encode(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
}
