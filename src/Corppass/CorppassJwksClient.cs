using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using singpass_client.Models;
using Jwk = singpass_client.Models.Jwk;

namespace singpass_client.Corppass;

/// <summary>
/// All instances share one HttpClient, and every lookup fetches the key set again because
/// nothing is cached.
/// </summary>
public class CorppassJwksClient
{
    private static readonly HttpClient _httpClient = new();
    private readonly string _jwksUrl;

    public CorppassJwksClient(string jwksUrl)
    {
        _jwksUrl = jwksUrl;
    }

    public async Task<Jwks> FetchJwks()
    {
        // Blocks on .Result; an error status throws before the body is read.
        var response = _httpClient.GetAsync(_jwksUrl).Result;
        response.EnsureSuccessStatusCode();
        var jwks = response.Content.ReadFromJsonAsync<Jwks>().Result;
        return jwks;
    }

    /// <summary>
    /// Returns null when the key set or its keys are missing or no kid matches, and the first match
    /// if the kid occurs more than once.
    /// </summary>
    public Jwk? GetJwkByKid(string kid)
    {
        var jwks = FetchJwks().Result;
        return jwks?.Keys?.FirstOrDefault(k => k.Kid == kid);
    }
}
