/*
 * Installs and verifies a launcher environment inside a bottle. Component packages from the
 * manifest are downloaded or reused from cache, extracted into a per-run staging folder, and
 * copied to their destinations. Ultima Online data is fetched, checked against an inventory and
 * swapped in only when the minimum data is missing. The "uo-map" and "uo-overrides" packages are
 * held back until after that swap, then Cliloc.enu and client settings are written. Verify runs
 * last, so an install that leaves a file missing ends in an exception instead of a success result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeldeVik.Core;

public sealed class InstallService
{
    /// <summary>
    /// The exact file set the "uo-map" package must contain; ValidateExactFiles rejects it if it
    /// holds any more or any fewer files.
    /// </summary>
    private static readonly string[] MapFiles =
    [
        "map0LegacyMUL.uop",
        "staidx0.mul",
        "statics0.mul"
    ];

    private readonly ManifestClient manifestClient;
    private readonly DownloadService downloadService;

    /// <summary>
    /// Either dependency may be omitted, in which case a default instance is constructed.
    /// </summary>
    public InstallService(ManifestClient? manifestClient = null, DownloadService? downloadService = null)
    {
        this.manifestClient = manifestClient ?? new ManifestClient();
        this.downloadService = downloadService ?? new DownloadService();
    }

    /// <summary>
    /// Checks files only, never contents, and returns every missing item by label; IsReady is true
    /// only when the list is empty.
    /// </summary>
    public VerificationResult Verify(LauncherPaths paths)
    {
        var missing = new List<string>();
        AddIfMissing(missing, paths.ClassicUoExecutable, "ClassicUO.exe");
        AddIfMissing(missing, paths.RazorLibrary, "Razor.dll");
        AddIfMissing(missing, paths.UoClientExecutable, "Ultima Online/client.exe");
        AddIfMissing(missing, Path.Combine(paths.UoDirectory, "tiledata.mul"), "Ultima Online/tiledata.mul");
        // The art check accepts either the UOP or the MUL form, but reports only the UOP name when
        // both are absent.
        if (!File.Exists(Path.Combine(paths.UoDirectory, "artLegacyMUL.uop"))
            && !File.Exists(Path.Combine(paths.UoDirectory, "art.mul")))
            missing.Add("Ultima Online/artLegacyMUL.uop");
        AddIfMissing(missing, Path.Combine(paths.UoDirectory, "Cliloc.enu"), "Ultima Online/Cliloc.enu");
        AddIfMissing(missing, paths.ClassicUoSettings, "ClassicUO/settings.json");
        return new VerificationResult(missing.Count == 0, missing);
    }

    public async Task<InstallResult> InstallAsync(
        LauncherPaths paths,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Fails before anything is created if the bottle cannot be written to.
        if (!paths.EnsureWritable()) throw new UnauthorizedAccessException("Nao foi possivel gravar dentro do bottle selecionado.");
        Directory.CreateDirectory(paths.DownloadsDirectory);
        Directory.CreateDirectory(paths.BackupsDirectory);
        Directory.CreateDirectory(paths.CompatDirectory);
        progress?.Report(new InstallProgress("manifest", "componentes", 0, 0));
        var components = await manifestClient.GetComponentsAsync(cancellationToken);
        // A random suffix keeps runs apart, and the finally block removes the whole tree even on
        // failure or cancellation.
        var stagingRoot = Path.Combine(paths.InstallRoot, $".component-staging-{Guid.NewGuid():N}");
        var deferredPackages = new List<StagedPackage>();
        Directory.CreateDirectory(stagingRoot);
        try
        {
            foreach (var package in components.Packages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The cached archive name comes from the package name. It is reused across runs,
                // which lets EnsureDownloadedAsync skip a download whose size and hash already
                // match.
                var archive = Path.Combine(paths.DownloadsDirectory, SafeFileName(package.Name) + ".zip");
                await EnsureDownloadedAsync(package.Url, archive, package.Sha256, package.Bytes, package.Name, progress, cancellationToken);
                var temp = Path.Combine(stagingRoot, $"{SafeFileName(package.Name)}-{Guid.NewGuid():N}");
                Directory.CreateDirectory(temp);
                progress?.Report(new InstallProgress("extract", package.Name, 0, 0));
                ArchiveExtractor.ExtractZip(archive, temp, (completed, total) =>
                    progress?.Report(new InstallProgress("extract", package.Name, completed, total)));
                // Map and override packages target UoDirectory, which PromoteUoStaging may move
                // aside and delete. They therefore stay extracted in staging and are copied only
                // after the UO data is in place.
                if (IsDeferredPackage(package.Name)) deferredPackages.Add(new StagedPackage(package, temp));
                else
                {
                    ApplyComponentPackage(package, temp, paths);
                    // Non-deferred packages are applied straight away, so their staging folder can
                    // be freed at once.
                    Directory.Delete(temp, true);
                }
            }
            await EnsureUoDataAsync(paths, progress, cancellationToken);
            // This must follow the component loop, because it reads Cliloc.enu from
            // CompatDirectory, which the "compat" package fills. It must also follow
            // EnsureUoDataAsync, so the copy it places in UoDirectory is not lost by a promotion.
            ApplyCompatibilityFiles(paths);
            foreach (var staged in deferredPackages)
                ApplyComponentPackage(staged.Package, staged.Directory, paths);
            WriteRuntimeSettings(paths);
            WriteInstallMarker(paths, components.Version);
            // Final check over the finished layout; a failed check is turned into an exception
            // listing the missing files.
            var verification = Verify(paths);
            if (!verification.IsReady) throw new InvalidDataException("A instalacao terminou, mas faltam: " + string.Join(", ", verification.MissingFiles));
            progress?.Report(new InstallProgress("complete", "instalacao", 1, 1));
            return new InstallResult(true, components.Version, "Instalacao concluida.");
        }
        finally
        {
            if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true);
        }
    }

    private sealed record StagedPackage(LauncherPackage Package, string Directory);

    /// <summary>
    /// On a cache hit it reports a single finished progress step, using the file's real length when
    /// no expected size is given. Otherwise it forwards download progress as "download" events.
    /// </summary>
    private async Task EnsureDownloadedAsync(
        string url,
        string destination,
        string? sha256,
        long? bytes,
        string item,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (await IsValidCachedFileAsync(destination, sha256, bytes, cancellationToken))
        {
            progress?.Report(new InstallProgress(
                "download",
                item,
                bytes ?? new FileInfo(destination).Length,
                bytes ?? new FileInfo(destination).Length));
            return;
        }

        var downloadProgress = new Progress<DownloadProgress>(value =>
            progress?.Report(new InstallProgress(
                "download",
                value.Item,
                value.CompletedBytes,
                value.TotalBytes)));
        await downloadService.DownloadAndVerifyAsync(
            url,
            destination,
            sha256,
            bytes,
            item,
            downloadProgress,
            cancellationToken);
    }

    private async Task EnsureUoDataAsync(
        LauncherPaths paths,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Returns early when client.exe, tiledata.mul and one art file already exist, so existing
        // UO data is never re-downloaded or replaced.
        if (HasMinimumUoData(paths.UoDirectory))
        {
            progress?.Report(new InstallProgress("uo", "Ultima Online ja preparado", 1, 1));
            return;
        }

        var manifest = await manifestClient.GetUoAsync(cancellationToken);
        // Needs room for the archives, the expanded files and one extra GiB. For example, 2 GiB of
        // downloads plus 5 GiB expanded needs 8 GiB. Checked arithmetic throws OverflowException
        // instead of wrapping.
        var requiredBytes = checked(manifest.DownloadBytes + manifest.ExpandedBytes + 1_073_741_824L);
        EnsureFreeSpace(paths.DriveCPath, requiredBytes);
        Directory.CreateDirectory(paths.UoDownloadsDirectory);
        var totalDownload = manifest.Packages.Sum(package => package.Bytes);
        long completedDownload = 0;
        foreach (var package in manifest.Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var archive = Path.Combine(paths.UoDownloadsDirectory, Path.GetFileName(package.FileName));
            // Progress is cumulative across packages. With packages of 100 and 300 bytes, the
            // second one at 50 bytes reports 150 of 400. Capping at package.Bytes keeps a package
            // from spilling into the next one's range.
            var packageStart = completedDownload;
            var packageProgress = new Progress<DownloadProgress>(value =>
            {
                var currentPackage = Math.Min(value.CompletedBytes, package.Bytes);
                progress?.Report(new InstallProgress("uo-download", package.Name, packageStart + currentPackage, totalDownload));
            });
            if (!await IsValidCachedFileAsync(archive, package.Sha256, package.Bytes, cancellationToken))
                await downloadService.DownloadAndVerifyAsync(package.Url, archive, package.Sha256, package.Bytes, package.Name, packageProgress, cancellationToken);
            // Counts the declared size whether the file was cached or downloaded, so the total
            // stays consistent.
            completedDownload += package.Bytes;
            progress?.Report(new InstallProgress("uo-download", package.Name, completedDownload, totalDownload));
        }

        // The inventory is expected beside the package archives. Its URL is built from the first
        // package's URL by replacing the last path segment.
        var inventoryUrl = ResolveSiblingUrl(manifest.Packages[0].Url, manifest.Inventory.FileName);
        var inventoryPath = Path.Combine(paths.UoDownloadsDirectory, Path.GetFileName(manifest.Inventory.FileName));
        await EnsureDownloadedAsync(
            inventoryUrl,
            inventoryPath,
            manifest.Inventory.Sha256,
            null,
            "inventario UO",
            progress,
            cancellationToken);

        // Every package is extracted into one shared staging tree, and nothing touches UoDirectory
        // until validation has passed.
        var staging = Path.Combine(paths.InstallRoot, $".uo-staging-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            long completedExtract = 0;
            foreach (var package in manifest.Packages)
            {
                var archive = Path.Combine(paths.UoDownloadsDirectory, Path.GetFileName(package.FileName));
                var packageStart = completedExtract;
                ArchiveExtractor.ExtractZip(archive, staging, (completed, total) =>
                    progress?.Report(new InstallProgress(
                        "uo-extract",
                        package.Name,
                        packageStart + Math.Min(completed, package.ExpandedBytes),
                        manifest.ExpandedBytes)));
                // Extraction progress advances by declared expanded sizes, the same way the
                // download loop uses declared archive sizes.
                completedExtract += package.ExpandedBytes;
            }
            await ValidateUoStagingAsync(staging, inventoryPath, manifest, progress, cancellationToken);
            PromoteUoStaging(paths, staging);
        }
        finally
        {
            // After a successful promotion the staging folder has been moved away, so this only
            // cleans up after a failure.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private static void ApplyComponentPackage(
        LauncherPackage package,
        string extractedDirectory,
        LauncherPaths paths)
    {
        // Matching ignores case. Unknown package names fall back to InstallRoot/Packages/Compat,
        // which is a different folder from paths.CompatDirectory.
        var destination = package.Name.ToLowerInvariant() switch
        {
            "classicuo" => paths.ClassicUoDirectory,
            "razor" => paths.RazorDirectory,
            "compat" => paths.CompatDirectory,
            "uo-map" => paths.UoDirectory,
            "uo-overrides" => paths.UoDirectory,
            _ => Path.Combine(paths.InstallRoot, "Packages", "Compat")
        };
        // Only the two UO packages are checked against an exact file list before being copied over
        // the UO data.
        if (package.Name.Equals("uo-map", StringComparison.OrdinalIgnoreCase))
            ValidateExactFiles(extractedDirectory, MapFiles, package.Name);
        else if (package.Name.Equals("uo-overrides", StringComparison.OrdinalIgnoreCase))
            ValidateExactFiles(extractedDirectory, ["hues.mul"], package.Name);
        // Copying overwrites any existing files and leaves files in the destination that the
        // package lacks.
        CopyTree(extractedDirectory, destination);
    }

    private static void ApplyCompatibilityFiles(LauncherPaths paths)
    {
        var source = Path.Combine(paths.CompatDirectory, "Cliloc.enu");
        if (!File.Exists(source)) throw new FileNotFoundException("O arquivo de idioma do pacote NorleLor nao foi encontrado.", source);
        Directory.CreateDirectory(paths.UoDirectory);
        // Any existing Cliloc.enu is copied to the backups folder before it is overwritten.
        BackupFileIfPresent(Path.Combine(paths.UoDirectory, "Cliloc.enu"), paths.BackupsDirectory, "Cliloc");
        File.Copy(source, Path.Combine(paths.UoDirectory, "Cliloc.enu"), true);
    }

    private static void WriteRuntimeSettings(LauncherPaths paths)
    {
        // The backup is taken before reading, so the original survives even if it turns out to be
        // invalid JSON and gets discarded.
        BackupFileIfPresent(paths.ClassicUoSettings, paths.BackupsDirectory, "ClassicUO-settings");
        JsonObject settings;
        try
        {
            // A file that parses to anything but a JSON object, or fails to parse, is replaced by
            // an empty object. Unrelated existing keys are otherwise kept.
            settings = File.Exists(paths.ClassicUoSettings)
                ? JsonNode.Parse(File.ReadAllText(paths.ClassicUoSettings)) as JsonObject ?? []
                : [];
        }
        catch (JsonException)
        {
            settings = [];
        }
        // Stored credential keys are removed, and further down autologin and account saving are
        // turned off.
        settings.Remove("username");
        settings.Remove("password");
        settings.Remove("account");
        settings["ultimaonlinedirectory"] = paths.WindowsUoDirectory;
        settings["clientversion"] = "7.0.114.40";
        settings["ip"] = "play.shard.example";
        settings["port"] = 2593;
        settings["ignore_relay_ip"] = true;
        settings["encryption"] = 0;
        settings["autologin"] = false;
        settings["saveaccount"] = false;
        settings["plugins"] = new JsonArray { JsonValue.Create("Razor\\Razor.dll") };
        // Writes the JSON indented, through a temporary file.
        AtomicWrite(paths.ClassicUoSettings, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        var storedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var settingsPath = Path.Combine(paths.RazorDirectory, "settings.csv");
        if (File.Exists(settingsPath))
            foreach (var line in File.ReadAllLines(settingsPath))
            {
                var split = line.IndexOf(',');
                if (split > 0) storedValues[line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        // The backup is taken after reading but before rewriting, so it holds the file exactly as
        // it was found.
        BackupFileIfPresent(settingsPath, paths.BackupsDirectory, "Razor-settings");
        storedValues["UODataDir"] = paths.WindowsUoDirectory;
        storedValues["UOClient"] = paths.WindowsUoClientExecutable;
        storedValues["LastPort"] = "2593";
        storedValues["LastServer"] = "play.shard.example";
        storedValues["LastServerId"] = "0";
        storedValues["ClientEncrypted"] = "1";
        storedValues["ServerEncrypted"] = "0";
        storedValues["ShowWelcome"] = "0";
        storedValues["ImportProfilesAndMacros"] = "true";
        storedValues["BackupPath"] = ".\\Backup";
        // TryAdd keeps a profile the user already selected and only fills in "default" when none
        // is stored.
        storedValues.TryAdd("LastProfile", "default");
        // Every entry is written back in the same "key, value" form, with a trailing newline.
        AtomicWrite(settingsPath, string.Join(Environment.NewLine,
            storedValues.Select(pair => pair.Key + ", " + pair.Value)) + Environment.NewLine);
    }

    /// <summary>
    /// The marker records the component version, the bottle and the UTC time in round-trip format;
    /// a null version becomes an empty string.
    /// </summary>
    private static void WriteInstallMarker(LauncherPaths paths, string componentVersion)
    {
        var marker = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["componentVersion"] = componentVersion ?? string.Empty,
            ["bottleName"] = paths.BottleName,
            ["installedAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
        };
        AtomicWrite(paths.InstallMarker, marker.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static async Task ValidateUoStagingAsync(
        string staging,
        string inventoryPath,
        UoPackageManifest manifest,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Property names are matched case-insensitively. A null result, or an item count that
        // differs from SanitizedFileCount, rejects the whole staging tree.
        var items = JsonSerializer.Deserialize<UoInventoryItem[]>(File.ReadAllText(inventoryPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (items is null || items.Length != manifest.SanitizedFileCount)
            throw new InvalidDataException("A quantidade de arquivos UO nao corresponde ao inventario.");
        for (var index = 0; index < items.Length; index++)
        {
            var item = items[index];
            // SafeCombine stops inventory paths from pointing outside staging before any file is
            // opened.
            var path = SafeCombine(staging, item.RelativePath);
            // A file must exist, match its size and match its SHA-256 (ignoring case). The size
            // test runs first, so a wrong-sized file is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != item.Bytes
                || !(await DownloadService.Sha256Async(path, cancellationToken))
                    .Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Falha na verificacao do arquivo UO {item.RelativePath}.");
            // Reports only every twentieth file, as 1, 21, 41 and so on, to limit progress
            // traffic.
            if (index % 20 == 0) progress?.Report(new InstallProgress("uo-verify", item.RelativePath, index + 1, items.Length));
        }
        // Essential files are checked in addition to the inventory, followed by the same
        // minimum-data test that decides whether an install is needed.
        foreach (var essential in manifest.EssentialFiles)
            if (!File.Exists(SafeCombine(staging, essential)))
                throw new InvalidDataException($"Arquivo essencial ausente: {essential}.");
        if (!HasMinimumUoData(staging))
            throw new InvalidDataException("Os dados do Ultima Online nao estao completos.");
    }

    /// <summary>
    /// Moves the current UO folder aside, moves staging into its place, and only then deletes the
    /// old copy. If the move in fails and UoDirectory is missing, the old folder is moved back
    /// before the exception is rethrown.
    /// </summary>
    private static void PromoteUoStaging(LauncherPaths paths, string staging)
    {
        var previous = Path.Combine(paths.InstallRoot, $".uo-previous-{Guid.NewGuid():N}");
        if (Directory.Exists(paths.UoDirectory)) Directory.Move(paths.UoDirectory, previous);
        try
        {
            Directory.Move(staging, paths.UoDirectory);
            if (Directory.Exists(previous)) Directory.Delete(previous, true);
        }
        catch
        {
            if (!Directory.Exists(paths.UoDirectory) && Directory.Exists(previous)) Directory.Move(previous, paths.UoDirectory);
            throw;
        }
    }

    private static bool HasMinimumUoData(string path) =>
        Directory.Exists(path)
        && File.Exists(Path.Combine(path, "client.exe"))
        && File.Exists(Path.Combine(path, "tiledata.mul"))
        && (File.Exists(Path.Combine(path, "artLegacyMUL.uop")) || File.Exists(Path.Combine(path, "art.mul")));

    /// <summary>
    /// A file counts as cached only if it exists, matches the expected size when one is given, and
    /// has a SHA-256 equal to expectedSha256 (ignoring case).
    /// </summary>
    private static async Task<bool> IsValidCachedFileAsync(
        string path,
        string? expectedSha256,
        long? expectedBytes,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return false;
        if (expectedBytes is not null && new FileInfo(path).Length != expectedBytes.Value) return false;
        return (await DownloadService.Sha256Async(path, cancellationToken)).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the path yields no root, the check is skipped rather than failed. The message shows the
    /// requirement in GiB to one decimal place.
    /// </summary>
    private static void EnsureFreeSpace(string path, long requiredBytes)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrWhiteSpace(root)) return;
        var drive = new DriveInfo(root);
        if (drive.AvailableFreeSpace < requiredBytes)
            throw new IOException($"Espaco livre insuficiente. Necessario: {requiredBytes / 1_073_741_824.0:0.0} GB.");
    }

    private static bool IsDeferredPackage(string name) =>
        name.Equals("uo-map", StringComparison.OrdinalIgnoreCase)
        || name.Equals("uo-overrides", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Relative paths from both sides are normalized to '/', sorted and compared ignoring case. Any
    /// extra, missing or nested file, such as "sub/hues.mul" instead of "hues.mul", fails the
    /// package.
    /// </summary>
    private static void ValidateExactFiles(string root, IReadOnlyCollection<string> expected, string packageName)
    {
        var actual = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/'))
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var required = expected.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        if (!actual.SequenceEqual(required, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"O pacote {packageName} possui arquivos inesperados.");
    }

    private static void CopyTree(string source, string destination)
    {
        // The relative folder structure is kept, and target subfolders are created as needed.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Turns an inventory path into a full path that is guaranteed to lie under root.
    /// </summary>
    private static string SafeCombine(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidDataException("O caminho relativo esta vazio.");
        // Backslashes become slashes before splitting, so "a\b.mul" and "a/b.mul" both give the
        // segments "a" and "b.mul". Segments equal to "." or "..", segments containing ':', and
        // leading slashes are rejected outright.
        var normalizedRelativePath = relativePath.Replace('\\', '/');
        var segments = normalizedRelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => segment == "." || segment == ".." || segment.Contains(':'))
            || normalizedRelativePath.StartsWith("/", StringComparison.Ordinal)
            || normalizedRelativePath.StartsWith("\\", StringComparison.Ordinal)
            || Path.IsPathRooted(normalizedRelativePath))
            throw new InvalidDataException($"O caminho relativo {relativePath} e invalido.");
        var combined = Path.GetFullPath(Path.Combine([root, .. segments]));
        // The prefix ends with a separator, so a root of ".../UO" does not accept ".../UO2/file".
        // Matching root itself is allowed as a separate case.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var prefix = rootFull + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(prefix, StringComparison.Ordinal)
            && !string.Equals(combined, rootFull, StringComparison.Ordinal))
            throw new InvalidDataException($"O caminho relativo {relativePath} sai da pasta.");
        return combined;
    }

    /// <summary>
    /// Standard relative URI resolution replaces the last segment. An asset ending in
    /// ".../a/pkg.zip" with sibling "inv.json" resolves to ".../a/inv.json".
    /// </summary>
    private static string ResolveSiblingUrl(string assetUrl, string siblingFile)
    {
        if (!Uri.TryCreate(assetUrl, UriKind.Absolute, out var uri)
            || string.IsNullOrWhiteSpace(siblingFile))
            throw new InvalidDataException("Nao foi possivel localizar o inventario UO.");
        return new Uri(uri, siblingFile).AbsoluteUri;
    }

    /// <summary>
    /// Each character that is invalid in a file name on the current platform becomes '_'. For
    /// example, "a/b" becomes "a_b".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }

    private static void AddIfMissing(ICollection<string> missing, string path, string label)
    {
        if (!File.Exists(path)) missing.Add(label);
    }

    /// <summary>
    /// Copies go to Native/&lt;category&gt; under the backup root, named with a millisecond UTC
    /// stamp. A second backup in the same millisecond overwrites the first.
    /// </summary>
    private static void BackupFileIfPresent(string filePath, string backupRoot, string category)
    {
        if (!File.Exists(filePath)) return;
        var directory = Path.Combine(backupRoot, "Native", category);
        Directory.CreateDirectory(directory);
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff");
        var backup = Path.Combine(directory, $"{Path.GetFileName(filePath)}-{stamp}");
        File.Copy(filePath, backup, true);
    }

    /// <summary>
    /// Writes to "&lt;path&gt;.tmp" and then moves it over the target with overwrite. The target is
    /// replaced by a single move rather than rewritten in place, and a leftover .tmp file is simply
    /// overwritten.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, content);
        File.Move(temporary, path, true);
    }
}
