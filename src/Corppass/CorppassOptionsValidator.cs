/*
 * Checks CorppassOptions through the options framework, collecting every missing value before
 * failing so a single run reports all of them. Only ClientId, PAREndpoint and TokenCallbackUrl are
 * checked, and whitespace-only strings count as missing.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace singpass_client.Corppass;

public class CorppassOptionsValidator : IValidateOptions<CorppassOptions>
{
    public ValidateOptionsResult Validate(string? name, CorppassOptions options)
    {
        var failures = new List<string>();

        if (string.IsNullOrWhiteSpace(options.ClientId))
            failures.Add("ClientId is required.");

        if (string.IsNullOrWhiteSpace(options.PAREndpoint))
            failures.Add("PAREndpoint is required.");

        if (string.IsNullOrWhiteSpace(options.TokenCallbackUrl))
            failures.Add("TokenCallbackUrl is required.");

        if (failures.Count > 0) return ValidateOptionsResult.Fail(failures);

        return ValidateOptionsResult.Success;
    }
}
