using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace singpass_client.v2.singpass;

/// <summary>
/// Options for apigw hybrid app model authentication and userinfo endpoints.
/// https://docs.developer.singpass.gov.sg/docs/technical-specification/apis/discovery-endpoint
/// https://docs.developer.singpass.gov.sg/docs/getting-started/onboard-with-singpass/app-configuration
/// </summary>
public sealed class SingpassOptions
{
    /// <summary>
    /// When this is null no timeout is set from options.
    /// </summary>
    public TimeSpan? HttpTimeout { get; set; }
    /// <summary>Client ID for Thirdparty token calls.</summary>
    [Required]
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// PAR endpoint for pushing authorization request. 
    /// Example: https://eservices.singpass.gov.sg/staging/v2/as/par/request
    /// </summary>
    [Required]
    public string PAREndpoint { get; set; } = string.Empty;
    /// <summary>The callback URL registered in your Singpass client.</summary>
    [Required]
    public string PARCallbackUrl { get; set; } = string.Empty;
    /// <summary>Scopes requested in the PAR request.</summary>
    [Required]
    public string PARScope { get; set; } = "openid uinfin sex regadd name mobileno email dob childrenbirthrecords.sex childrenbirthrecords.name childrenbirthrecords.dob childrenbirthrecords.birthcertno sponsoredchildrenrecords.sex sponsoredchildrenrecords.name sponsoredchildrenrecords.dob sponsoredchildrenrecords.nric";
    /// <summary>
    /// This is the standard OAuth client assertion type for a signed JWT, and the value is sent
    /// exactly as it stands.
    /// </summary>
    public string ClientAssertionType { get; set; } = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
    /// <summary>In most cases this should be the same as the PAREndpoint.</summary>
    public string PARDPoPHTU { get; set; } = string.Empty;
    /// <summary>Path to signing private key PEM file. Used to sign client assertion JWTs.</summary>
    public string KeySigPath { get; set; } = "../Config/sig_private_key.pem";
    /// <summary>Path to encryption private key PEM file. Used to decrypt encrypted ID tokens.</summary>
    public string KeyEncPath { get; set; } = "../Config/enc_private_key.pem";
    /// <summary>Singpass Signing Key ID as shown on Singpass developer portal.</summary>
    [Required]
    public string SigningKeyId { get; set; } = "sig-2025-10-07T14:56:38Z";
    /// <summary>
    /// Audience defaults to empty and is not validated, so any code that reads it has to handle the
    /// empty case itself.
    /// </summary>
    public string Audience { get; set; } = string.Empty;
    /// <summary>URL to redirect to for authorization. This is the URL that Singpass will redirect to after PAR is successful.</summary>
    [Required]
    public string AuthorizationEndpoint { get; set; } = string.Empty;
    /// <summary>Singpass token endpoint for token exchange.</summary>
    [Required]
    public string TokenEndpoint { get; set; } = string.Empty;
    /// <summary>API's callback url</summary>
    [Required]
    public string TokenCallbackUrl { get; set; } = string.Empty;
    /// <summary>API's dpop url</summary>
    [Required]
    public string TokenDPoPHTU { get; set; } = string.Empty;
    /// <summary>API's user info endpoint</summary>
    [Required]
    public string UserInfoEndpoint { get; set; } = string.Empty;
    /// <summary>API's dpop url</summary>
    [Required]
    public string UserInfoDPoPHTU { get; set; } = string.Empty;
    /// <summary>Singpass status endpoint for health checks</summary>
    public string StatusEndpoint { get; set; } = "https://status.singpass.gov.sg/index.json";
    /// <summary>API's callback url</summary>
    [Required]
    public string AdminCallbackUrl { get; set; } = string.Empty;
    /// <summary>Login API's client ID. For this hybrid app model its the same as ClientId.</summary>
    [Required]
    public string Login_ClientId { get; set; } = string.Empty;
    /// <summary>Login API's PAR scopes</summary>
    [Required]
    public string Login_PARScope { get; set; } = "email mobileno name openid user.identity";
    /// <summary>Authentication context type. Default is APP_AUTHENTICATION_DEFAULT.</summary>
    public string AuthenticationContextType { get; set; } = "APP_AUTHENTICATION_DEFAULT";
}

/// <summary>
/// Validator for SingpassOptions
/// </summary>
public class SingpassOptionsValidator : Microsoft.Extensions.Options.IValidateOptions<SingpassOptions>
{
    /// <summary>
    /// Validated singpass options before startup
    /// </summary>
    /// <param name="name"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    public Microsoft.Extensions.Options.ValidateOptionsResult Validate(string? name, SingpassOptions options)
    {
        // Every missing setting is collected before returning, so a single startup failure reports
        // all of them rather than only the first.
        var errors = new List<string>();

        // IsNullOrWhiteSpace also rejects values made only of spaces, which the Required attribute
        // on the property does not check by itself.
        if (string.IsNullOrWhiteSpace(options.ClientId))
            errors.Add("ClientId is required.");
        if (string.IsNullOrWhiteSpace(options.PAREndpoint))
            errors.Add("PAREndpoint is required.");
        if (string.IsNullOrWhiteSpace(options.PARCallbackUrl))
            errors.Add("PARCallbackUrl is required.");
        // PARDPoPHTU has no Required attribute and defaults to empty, so this check is the only
        // thing that stops startup when it is left unset.
        if (string.IsNullOrWhiteSpace(options.PARDPoPHTU))
            errors.Add("PARDPoPHTU is required.");
        // UserInfoEndpoint, UserInfoDPoPHTU, AdminCallbackUrl, Login_ClientId and Login_PARScope
        // are not checked here, so an empty value for any of them is only caught if attribute
        // validation is also enabled.
        if (string.IsNullOrWhiteSpace(options.AuthorizationEndpoint))
            errors.Add("AuthorizationEndpoint is required.");
        if (string.IsNullOrWhiteSpace(options.TokenCallbackUrl))
            errors.Add("TokenCallbackUrl is required.");
        if (string.IsNullOrWhiteSpace(options.TokenEndpoint))
            errors.Add("TokenEndpoint is required.");
        if (string.IsNullOrWhiteSpace(options.TokenDPoPHTU))
            errors.Add("TokenDPoPHTU is required.");
        // Fail with the whole list makes options resolution throw with every message joined, and
        // Success is returned only when the list is empty.
        if (errors.Count > 0)
            return Microsoft.Extensions.Options.ValidateOptionsResult.Fail(errors);

        return Microsoft.Extensions.Options.ValidateOptionsResult.Success;
    }
}
