/*
 * Carries the outcome of a Singpass status check as a plain record, pairing an operational flag
 * with two timestamps.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace singpass_client.v2.singpass;

/// <summary>
/// Result from status check
/// </summary>
public record SingpassStatusResult
{
    public bool IsOperational { get; set; }
    public DateTime CheckedAtUTC { get; set; }
    public DateTime LastUpdatedSGT { get; set; }
}
