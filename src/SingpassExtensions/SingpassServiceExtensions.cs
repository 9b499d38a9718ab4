using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using singpass_client.v2.singpass;
using CorppassOptionsV2 = singpass_client.v2.corppass.CorppassOptions;
using CorppassOptionsLegacy = singpass_client.Corppass.CorppassOptions;

namespace singpass_client.SingpassExtensions;

/// <summary>
/// Registration of the clients with their settings and validators, and the PEM form of the DPoP
/// key pair that callers keep between the pushed request and the token and userinfo calls.
/// </summary>
public static class SingpassServiceExtensions
{
    /// <summary>
    /// PEM text of the key: the private key when includePrivateParameters is true, else the public
    /// SubjectPublicKeyInfo. ECDsa.ImportFromPem restores either.
    /// </summary>
    public static string SerializeECDsa(this ECDsa key, bool includePrivateParameters = true) =>
        includePrivateParameters ? key.ExportECPrivateKeyPem() : key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Registers the v2 Singpass client and the older Singpass client with their settings and
    /// their validator.
    /// </summary>
    public static IServiceCollection AddSingpassClient(this IServiceCollection services, Action<SingpassOptions> configure)
    {
        services.AddOptionsWithValidator<SingpassOptions, SingpassOptionsValidator>(configure);
        services.AddTimedHttpClient<ISingpassClient, SingpassClient, SingpassOptions>(o => o.HttpTimeout);
        services.AddTimedHttpClient<Singpass.ISingpassClient, Singpass.SingpassClient, SingpassOptions>(o => o.HttpTimeout);
        return services;
    }

    /// <summary>
    /// Registers the v2 Corppass client with its settings and their validator.
    /// </summary>
    public static IServiceCollection AddCorppassClient(this IServiceCollection services, Action<CorppassOptionsV2> configure)
    {
        services.AddOptionsWithValidator<CorppassOptionsV2, v2.corppass.CorppassOptionsValidator>(configure);
        services.AddTimedHttpClient<v2.corppass.ICorppassClient, v2.corppass.CorppassClient, CorppassOptionsV2>(o => o.HttpTimeout);
        return services;
    }

    /// <summary>
    /// Registers the older Corppass clients (CorppassClient and CorppassClientV1) with their
    /// settings and their validator.
    /// </summary>
    public static IServiceCollection AddCorppassLegacyClients(this IServiceCollection services, Action<CorppassOptionsLegacy> configure)
    {
        services.AddOptionsWithValidator<CorppassOptionsLegacy, Corppass.CorppassOptionsValidator>(configure);
        services.AddTimedHttpClient<Corppass.ICorppassClient, Corppass.CorppassClient, CorppassOptionsLegacy>(o => o.HttpTimeout);
        services.AddTimedHttpClient<Corppass.ICorppassClientV1, Corppass.CorppassClientV1, CorppassOptionsLegacy>(o => o.HttpTimeout);
        return services;
    }

    private static void AddOptionsWithValidator<TOptions, TValidator>(this IServiceCollection services, Action<TOptions> configure)
        where TOptions : class
        where TValidator : class, IValidateOptions<TOptions>
    {
        services.Configure(configure);
        services.AddSingleton<IValidateOptions<TOptions>, TValidator>();
    }

    /// <summary>
    /// A typed HttpClient whose Timeout comes from the settings; when that is null no timeout is
    /// set from options. The client is named by its full type name, as the older and the v2
    /// interfaces share their short names.
    /// </summary>
    private static void AddTimedHttpClient<TClient, TImplementation, TOptions>(this IServiceCollection services,
        Func<TOptions, TimeSpan?> timeout)
        where TClient : class
        where TImplementation : class, TClient
        where TOptions : class
    {
        services.AddHttpClient<TClient, TImplementation>(typeof(TClient).FullName!, (provider, client) =>
        {
            var value = timeout(provider.GetRequiredService<IOptions<TOptions>>().Value);
            if (value != null) client.Timeout = value.Value;
        });
    }
}
