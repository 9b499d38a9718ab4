/*
 * Checks bound CorppassOptions for eight required settings: client ID, PAR endpoint, PAR callback,
 * PAR htu, authorization endpoint, token callback, token endpoint and token htu. A value counts as
 * missing when it is null, empty or whitespace. Every failure is collected before returning, so a
 * single Fail result lists all missing settings at once instead of only the first.
 */
using Microsoft.Extensions.Options;

namespace singpass_client.v2.corppass;

public class CorppassOptionsValidator : IValidateOptions<CorppassOptions>
{
    /// <summary>
    /// The name argument is not used, so every named options instance gets the same checks.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, CorppassOptions options)
    {
        var failures = new List<string>();

        if (string.IsNullOrWhiteSpace(options.ClientId))
        {
            failures.Add("ClientId is required.");
        }

        if (string.IsNullOrWhiteSpace(options.PAREndpoint))
        {
            failures.Add("PAREndpoint is required.");
        }

        if (string.IsNullOrWhiteSpace(options.PARCallbackUrl))
        {
            failures.Add("PARCallbackUrl is required.");
        }

        if (string.IsNullOrWhiteSpace(options.PARDPoPHTU))
        {
            failures.Add("PARDPoPHTU is required.");
        }

        if (string.IsNullOrWhiteSpace(options.AuthorizationEndpoint))
        {
            failures.Add("AuthorizationEndpoint is required.");
        }

        if (string.IsNullOrWhiteSpace(options.TokenCallbackUrl))
        {
            failures.Add("TokenCallbackUrl is required.");
        }

         if (string.IsNullOrWhiteSpace(options.TokenEndpoint))
        {
            failures.Add("TokenEndpoint is required.");
        }

        if (string.IsNullOrWhiteSpace(options.TokenDPoPHTU))
        {
            failures.Add("TokenDPoPHTU is required.");
        }

        if (failures.Count > 0)
        {
            return ValidateOptionsResult.Fail(failures);
        }

        return ValidateOptionsResult.Success;
    }
}
