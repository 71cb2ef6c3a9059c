/*
 * Fetches the two JSON manifests from a base URL taken from TELDEVIK_MANIFEST_URL, or from a fixed
 * default when that is blank. It throws when either body is JSON null.
 */
using System.Net.Http.Json;

namespace TeldeVik.Core;

public sealed class ManifestClient
{
    private static readonly HttpClient Http = new();
    private readonly Uri baseUrl;

    public ManifestClient()
    {
        var configured = Environment.GetEnvironmentVariable("TELDEVIK_MANIFEST_URL");
        // Exactly one trailing slash keeps the last path segment when file names are resolved. A
        // base ending in /launcher resolves uo.json inside launcher rather than beside it.
        baseUrl = new Uri((string.IsNullOrWhiteSpace(configured) ? "https://play.shard.example/launcher/" : configured).TrimEnd('/') + "/");
    }

    public Task<ComponentsManifest> GetComponentsAsync(CancellationToken cancellationToken) =>
        GetAsync<ComponentsManifest>("components.json", cancellationToken);

    public Task<UoPackageManifest> GetUoAsync(CancellationToken cancellationToken) =>
        GetAsync<UoPackageManifest>("uo.json", cancellationToken);

    private async Task<T> GetAsync<T>(string fileName, CancellationToken cancellationToken) =>
        await Http.GetFromJsonAsync<T>(new Uri(baseUrl, fileName), cancellationToken)
        ?? throw new InvalidDataException($"O manifesto {fileName} esta vazio.");
}
