/*
 * Gives a test its own temp folder and records each environment variable's value before the test
 * first changes it, then restores those values and deletes the folder on Dispose; parallel runs
 * are off because environment variables are process-wide.
 */
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeVik.Tests;

// A temporary folder and environment variables that are put back when the test ends.
internal sealed class TestScope : IDisposable
{
    private readonly Dictionary<string, string?> saved = [];

    public string Root { get; } = Directory.CreateTempSubdirectory("teldevik-test-").FullName;

    public static string StubsBin
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "TeldeVik.sln"))) folder = folder.Parent!;
            return Path.Combine(folder.FullName, "stubs", "bin");
        }
    }

    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick an unused port, which is released when the listener is disposed
        // on return.
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([Root, .. parts])).FullName;

    public void Set(string name, string? value)
    {
        // TryAdd keeps only the pre-test value, so repeated Sets still restore the original.
        saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        // A saved null removes the variable again.
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, true);
    }
}
