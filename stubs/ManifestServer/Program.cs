// Stand-in for the shard's download server, which cannot be had on these machines. It makes the
// launcher's packages as real zips of placeholder files, writes components.json, uo.json and the UO
// inventory with URLs under its own address, and serves them on 127.0.0.1.
// Usage: dotnet run --project stubs/ManifestServer -- PORT
using TeldeVik.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var root = Directory.CreateTempSubdirectory("teldevik-server-").FullName;
using var server = ManifestServer.Start(root, port);
Console.WriteLine($"Servidor de downloads de teste em {server.BaseUrl} (arquivos em {root})");
await Task.Delay(Timeout.Infinite);
