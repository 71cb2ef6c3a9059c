/*
 * Extracts every file entry of a zip under a destination folder and refuses any entry whose
 * resolved path would leave that folder. After each file it reports the running total of
 * uncompressed bytes against the sum for all entries.
 */
using System.IO.Compression;

namespace TeldeVik.Core;

public static class ArchiveExtractor
{
    public static void ExtractZip(string archive, string destination, Action<long, long> progress)
    {
        using var zip = ZipFile.OpenRead(archive);
        var files = zip.Entries.Where(entry => entry.Name.Length > 0).ToList();
        var total = files.Sum(entry => entry.Length);
        // The trailing separator makes the StartsWith check exact. With a root of /games/uo/, a
        // target of /games/uo2/x is refused, which a bare /games/uo prefix would let through.
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        long completed = 0;
        foreach (var entry in files)
        {
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException($"O arquivo {entry.FullName} sai da pasta de destino.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
            completed += entry.Length;
            progress(completed, total);
        }
    }
}
