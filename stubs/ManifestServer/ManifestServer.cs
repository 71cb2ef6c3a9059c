// Stand-in for the shard's download server: see Program.cs.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TeldeVik.Stubs;

public sealed class ManifestServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly HttpListener listener = new();
    private readonly string root;

    private ManifestServer(string root, int port)
    {
        this.root = root;
        BaseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseUrl);
    }

    public string BaseUrl { get; }

    public static ManifestServer Start(string root, int port)
    {
        var server = new ManifestServer(root, port);
        server.WriteFiles();
        server.listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    public void Dispose() => listener.Close();

    private void WriteFiles()
    {
        Directory.CreateDirectory(root);
        var components = new[]
        {
            Package("classicuo", "ClassicUO.exe"),
            Package("razor", "Razor.dll"),
            Package("compat", "Cliloc.enu"),
            Package("uo-map", "map0LegacyMUL.uop", "staidx0.mul", "statics0.mul"),
            Package("uo-overrides", "hues.mul")
        };
        Write("components.json", new { version = "1.0.0-teste", packages = components });

        string[][] uoParts = [["client.exe", "tiledata.mul"], ["artLegacyMUL.uop"]];
        var uoPackages = uoParts.Select((files, index) =>
        {
            var package = Package($"uo-{index + 1}", files);
            return new { package.Name, FileName = $"uo-{index + 1}.zip", package.Url, package.Sha256, package.Bytes, ExpandedBytes = files.Sum(file => (long)Placeholder(file).Length) };
        }).ToArray();
        var inventory = uoParts.SelectMany(files => files)
            .Select(file => new { relativePath = file, bytes = (long)Placeholder(file).Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(Placeholder(file))) });
        Write("uo-inventory.json", inventory);
        Write("uo.json", new
        {
            downloadBytes = uoPackages.Sum(package => package.Bytes),
            expandedBytes = uoPackages.Sum(package => package.ExpandedBytes),
            sanitizedFileCount = uoParts.Sum(files => files.Length),
            essentialFiles = new[] { "client.exe", "tiledata.mul" },
            inventory = new { fileName = "uo-inventory.json", sha256 = Sha256("uo-inventory.json") },
            packages = uoPackages
        });
    }

    private PackageEntry Package(string name, params string[] files)
    {
        var archive = Path.Combine(root, name + ".zip");
        File.Delete(archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var file in files)
            {
                using var entry = zip.CreateEntry(file).Open();
                entry.Write(Placeholder(file));
            }
        return new PackageEntry(name, BaseUrl + name + ".zip", Sha256(name + ".zip"), new FileInfo(archive).Length);
    }

    private sealed record PackageEntry(string Name, string Url, string Sha256, long Bytes);

    private static byte[] Placeholder(string file) =>
        Encoding.UTF8.GetBytes($"Arquivo de teste {file} do servidor de downloads de teste.\n");

    private void Write(string fileName, object value) =>
        File.WriteAllText(Path.Combine(root, fileName), JsonSerializer.Serialize(value, Json));

    private string Sha256(string fileName) =>
        Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, fileName))));

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Respond(context));
        }
    }

    private void Respond(HttpListenerContext context)
    {
        using var response = context.Response;
        var path = Path.Combine(root, Path.GetFileName(context.Request.Url!.AbsolutePath));
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {(File.Exists(path) ? 200 : 404)}");
        if (!File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentLength64 = new FileInfo(path).Length;
        using var file = File.OpenRead(path);
        file.CopyTo(response.OutputStream);
    }
}
