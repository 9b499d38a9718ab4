/*
 * Holds the option values the tests pass to each client registration. Every endpoint points at a
 * test host answered by the fake service, and signing and encryption keys are loaded from Keys
 * paths. It also holds sample person and entity payloads that tests encrypt as userinfo answers.
 */
using singpass_client.v2.singpass;
using CorppassOptionsLegacy = singpass_client.Corppass.CorppassOptions;
using CorppassOptionsV2 = singpass_client.v2.corppass.CorppassOptions;

namespace singpass_client.Tests;

/// <summary>
/// The settings a caller hands in; every endpoint points at the fake service.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Tests compare the redirect_uri form field against this value.
    /// </summary>
    public const string Callback = "https://app.test/callback";

    public static void Singpass(SingpassOptions o)
    {
        o.ClientId = "client";
        // A separate client id used only by the Login_ methods.
        o.Login_ClientId = "login-client";
        // The chained assignment gives the endpoint and its DPoP htu the same URL. Tests check a
        // proof's htu against exactly this value.
        o.PAREndpoint = o.PARDPoPHTU = "https://sp.test/par";
        o.PARCallbackUrl = o.TokenCallbackUrl = Callback;
        // The redirect target of a login pushed request made with isAdmin set.
        o.AdminCallbackUrl = "https://app.test/admin";
        o.AuthorizationEndpoint = "https://sp.test/auth";
        o.TokenEndpoint = o.TokenDPoPHTU = "https://sp.test/token";
        o.UserInfoEndpoint = o.UserInfoDPoPHTU = "https://sp.test/userinfo";
        // Read by FetchSingpassStatus, and the status test checks the request went to this URL.
        o.StatusEndpoint = "https://status.test/index.json";
        // The client signs with the key at this path, and tests verify client_assertion against
        // Keys.Signing.
        o.KeySigPath = Keys.SigningPath;
        o.KeyEncPath = Keys.EncryptionPath;
    }

    public static void Corppass(CorppassOptionsV2 o)
    {
        o.ClientId = "corp-client";
        o.PAREndpoint = o.PARDPoPHTU = "https://cp.test/par";
        o.PARCallbackUrl = o.TokenCallbackUrl = Callback;
        o.AuthorizationEndpoint = "https://cp.test/auth";
        o.TokenEndpoint = o.TokenDPoPHTU = "https://cp.test/token";
        o.UserInfoEndpoint = o.UserInfoDPoPHTU = "https://cp.test/userinfo";
        o.KeySigPath = Keys.SigningPath;
        o.KeyEncPath = Keys.EncryptionPath;
    }

    public static void CorppassLegacy(CorppassOptionsLegacy o)
    {
        // Only the settings the legacy validator requires are set, plus PAR and token URLs.
        o.ClientId = "old-client";
        o.PAREndpoint = o.PARDPoPHTU = "https://cp.test/par";
        o.PARCallbackUrl = o.TokenCallbackUrl = Callback;
        o.AuthorizationEndpoint = "https://cp.test/auth";
        o.TokenEndpoint = o.TokenDPoPHTU = "https://cp.test/token";
        // The userinfo endpoint and its DPoP htu stay at their defaults.
    }

    /// <summary>
    /// A made-up person_info with a registered address and two children, one known by a birth
    /// certificate number and one by an NRIC.
    /// </summary>
    public static readonly object Person = new
    {
        uinfin = new { value = "S1234567D" },
        name = new { value = "TAN AH KOW" },
        regadd = new { postal = new { value = "460548" }, country = new { code = "SG", desc = "SINGAPORE" } },
        childrenbirthrecords = new[] { new { birthcertno = new { value = "T1234567A" }, name = new { value = "TAN AH BOY" } } },
        sponsoredchildrenrecords = new[] { new { nric = new { value = "T7654321B" }, name = new { value = "TAN AH GIRL" } } }
    };

    /// <summary>
    /// Shaped as a Corppass userinfo payload: a user subject with its attributes and the entity it
    /// acts for.
    /// </summary>
    public static readonly object Entity = new
    {
        sub_type = "user",
        sub_attributes = new { name = "LIM AH MUI", identity_number = "S7654321A", account_type = "User" },
        entity_info = new { entity_name = "ACME PTE LTD", entity_type = "NON_UEN", entity_reg_number = "R1234", entity_coi = "MY" }
    };
}
