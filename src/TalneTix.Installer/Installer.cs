/*
 * Installs, repairs and uninstalls the game under one root folder, recording what it creates so
 * that removal can stay within that. InstallAsync checks the root, fetches the pinned manifest,
 * and chooses which chunks to fetch: all of them, or in repair only those whose files fail their
 * hash checks. Each chunk is downloaded and extracted into a staging folder inside the root, every
 * file is verified, then it commits and adds root files, shortcuts, launcher settings and a
 * registry entry. The InstallMarker is written as "installing" first and "installed" last, and a
 * Journal lets Rollback undo this run. Uninstall deletes only what the marker and the hash-checked
 * manifest copy list.
 */
using System.Runtime.InteropServices;

namespace TalneTix.Installer;

/// <summary>
/// Carries a process exit code with the message; this file uses 2 for a rejected root, 3 for a root
/// conflict, 5 for integrity, 6 for disk space and 10 for uninstall refusals.
/// </summary>
public class InstallerException : Exception
{
    public InstallerException(string message, int exitCode = 1, Exception? inner = null)
        : base(message, inner) => ExitCode = exitCode;

    /// <summary>
    /// Defaults to 1 when a caller passes no code.
    /// </summary>
    public int ExitCode { get; }
}

/// <summary>Payload 검증 실패</summary>
public sealed class IntegrityException : InstallerException
{
    public IntegrityException(string message) : base(message, 5) { }
}

/// <summary>설치 엔진. 설치와 복구는 같은 경로를 사용하며, 설치기와 설치/제거 규칙의 기준이 된다.</summary>
public sealed class InstallEngine
{
    private readonly InstallOptions _options;
    private readonly IProgress<InstallProgress>? _progress;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// The clock is injectable and is passed to launcher settings merge and revert, so tests can
    /// fix those timestamps.
    /// </summary>
    public InstallEngine(InstallOptions options, IProgress<InstallProgress>? progress = null, Func<DateTime>? clock = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _progress = progress;
        _clock = clock ?? (() => DateTime.Now);
    }

    // ---------------------------------------------------------------- 진입

    /// <summary>설치 폴더로 고를 수 없는 곳(드라이브 루트·시스템/사용자 기본 폴더)인지 확인한다.</summary>
    public static string NormalizeRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new InstallerException("설치 폴더가 비어 있습니다.", 2);

        // Surrounding whitespace and quotes are stripped before the path is made absolute, so a
        // pasted "D:\Games\X" works; the trailing separator is trimmed so the equality checks
        // below compare like with like.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root.Trim().Trim('"')));
        var rootPart = Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? "");
        // Rejects the drive root itself, or anything not longer than it by more than one
        // character.
        if (full.Length <= rootPart.Length + 1 || string.Equals(full, rootPart, StringComparison.OrdinalIgnoreCase))
            throw new InstallerException("드라이브 최상위 폴더에는 설치할 수 없습니다.", 2);

        foreach (var special in new[] {
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments,
        })
        {
            var sys = Environment.GetFolderPath(special);
            // Only an exact match with a special folder is refused; a subfolder such as
            // Documents\Game passes, as the message asks.
            if (sys.Length > 0 && string.Equals(Path.TrimEndingDirectorySeparator(sys), full, StringComparison.OrdinalIgnoreCase))
                throw new InstallerException("시스템/사용자 기본 폴더 자체에는 설치할 수 없습니다. 하위 폴더를 지정하세요.", 2);
        }

        return full;
    }

    // ---------------------------------------------------------------- 설치

    public async Task<InstallResult> InstallAsync(CancellationToken ct = default)
    {
        // A root that is a file, a reparse point, or a non-empty folder without a marker stops the
        // run before anything is downloaded or written.
        var root = NormalizeRoot(_options.InstallRoot);
        if (File.Exists(root))
            throw new InstallerException("설치 위치가 폴더가 아니라 파일입니다: " + root, 3);
        var rootExists = Directory.Exists(root);
        if (rootExists)
            PathSafety.EnsureNotReparse(root);

        var existing = rootExists ? InstallMarker.TryRead(root) : null;
        // Any marker that TryRead returns makes this a repair, including one left as "installing"
        // by an interrupted first run.
        var repair = existing != null;
        if (rootExists && !repair && Directory.EnumerateFileSystemEntries(root).Any())
            throw new InstallerException(
                "설치 폴더에 이 설치기가 만들지 않은 파일이 이미 있습니다. 다른 파일을 덮어쓰지 않도록 설치를 중단합니다: " + root, 3);

        Report("다운로드 목록을 확인하는 중", 0);
        using var downloader = new Downloader(_options.PayloadBase);
        // The manifest fetch is capped at 64 MiB, and the raw bytes are kept so the same bytes can
        // be written to the root and hashed for the marker.
        var raw = await downloader.GetSmallAsync("manifest.json", 64L * 1024 * 1024, ct).ConfigureAwait(false);
        var manifest = PayloadManifest.ParsePinned(raw, _options.PinnedManifestSha256);
        // Stored in the marker at the end; Uninstall only trusts the manifest copy if its hash
        // still equals this value.
        var manifestSha = PayloadManifest.Sha256Hex(raw);

        // 이미 있는 것은 해시로 다시 확인해 건너뛰는 "이어받기"와 누락 파일 복구를 겸한다.
        var needed = manifest.Chunks.ToList();
        if (repair)
        {
            Report("기존 설치 파일을 검사하는 중", 0.01);
            // Each chunk is skipped only if all its files already match, so one bad file makes its
            // whole chunk download again.
            needed = manifest.Chunks.Where(chunk => !ChunkSatisfied(root, manifest, chunk, ct)).ToList();
        }

        var neededNames = needed.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files from chunks that will be fetched are sized, verified and committed; files in
        // skipped chunks are left untouched.
        var neededFiles = manifest.Files.Where(f => neededNames.Contains(f.Chunk)).ToList();

        // 풀린 후 총량 + 가장 큰 조각(임시) + 여유 공간을 요구한다.
        var requiredBytes = neededFiles.Sum(f => f.Size) + (needed.Count > 0 ? needed.Max(c => c.Size) : 0) + _options.SafetyMarginBytes;
        // SimulatedFreeBytes overrides the real drive query when set.
        var freeBytes = _options.SimulatedFreeBytes ?? FreeBytes(root);
        if (freeBytes < requiredBytes)
            throw new InstallerException(
                $"디스크 여유 공간이 부족합니다. 필요: {Gb(requiredBytes)}, 남은 공간: {Gb(freeBytes)}. 공간을 비운 뒤 다시 실행하세요.", (int)ExitCodes.DiskFull);

        // A repair reuses the old marker, so CreatedRoot and the owned lists from the first
        // install carry forward.
        var marker = existing ?? new InstallMarker { InstallRoot = root, CreatedRoot = !rootExists };
        var journal = new Journal();
        if (!rootExists)
        {
            Directory.CreateDirectory(root);
            journal.CreatedRoot = true;
        }
        if (!repair)
        {
            // 설치 중 표식으로 시작한다.
            marker.State = "installing";
            // Written before any payload lands, so a crash later still leaves a marker that makes
            // the next run a repair and lets Uninstall find the installation.
            marker.Write(root);
        }

        // Staging lives inside the root, on the same volume as the live folders, so Directory.Move
        // in Commit can move them; 12 hex characters of a GUID make the name unique.
        var staging = Path.Combine(root, ".staging-" + Guid.NewGuid().ToString("N")[..12]);
        var notes = new List<string>();
        try
        {
            Directory.CreateDirectory(staging);
            var downloads = Path.Combine(staging, "_downloads");
            Directory.CreateDirectory(downloads);

            // Progress weights are download bytes plus unpacked bytes twice, once for extraction
            // and once for verification. Example: a 100 MB chunk unpacking to 300 MB gives 700,
            // reaching 100 after download, 400 after extraction and 700 after verification.
            long totalBytes = needed.Sum(c => c.Size) + neededFiles.Sum(f => f.Size) * 2, doneBytes = 0;
            foreach (var chunk in needed)
            {
                ct.ThrowIfCancellationRequested();
                var part = Path.Combine(downloads, chunk.Name);
                // Copied into a local so the download callback keeps this chunk's starting offset
                // while doneBytes moves on.
                var before = doneBytes;
                await downloader.DownloadVerifiedAsync(chunk.Name, part, chunk.Size, chunk.Sha256,
                        got => Report($"내려받는 중: {chunk.Name} ({Gb(got)} / {Gb(chunk.Size)})", Fraction(before + got, totalBytes)), ct)
                    .ConfigureAwait(false);
                doneBytes += chunk.Size;

                // ToDictionary throws if one chunk lists the same path twice, ignoring case, and
                // that exception goes to Rollback.
                var wanted = manifest.Files.Where(f => string.Equals(f.Chunk, chunk.Name, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
                var start = doneBytes;
                ChunkExtractor.Extract(part, Path.Combine(staging, chunk.Target), wanted,
                    n => Report("압축을 푸는 중: " + chunk.Name, Fraction(start + n, totalBytes)), ct);
                doneBytes += wanted.Values.Sum(f => f.Size);
                // Removing the archive right after extraction keeps disk use within the
                // largest-chunk allowance in requiredBytes.
                File.Delete(part);
            }
            // A non-recursive delete, which succeeds only because every archive in it has already
            // been removed.
            Directory.Delete(downloads);

            // 풀어 낸 파일은 모두 크기와 전체 해시까지 확인한다.
            var verifiedFiles = 0;
            foreach (var file in neededFiles)
            {
                ct.ThrowIfCancellationRequested();
                var path = PathSafety.Resolve(Path.Combine(staging, file.Target), file.Path);
                var fi = new FileInfo(path);
                // Size is checked before the hash so a wrong-length file fails without being read
                // in full.
                if (!fi.Exists || fi.Length != file.Size || !string.Equals(PayloadManifest.Sha256File(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IntegrityException("설치 전 최종 검증에 실패했습니다: " + file.Path);
                doneBytes += file.Size;
                verifiedFiles++;
                // Reporting every 200 files keeps the progress handler from being flooded on large
                // payloads.
                if (verifiedFiles % 200 == 0)
                    Report($"파일 무결성 확인 중 ({verifiedFiles}/{neededFiles.Count})", Fraction(doneBytes, totalBytes));
            }

            Report("설치 파일을 옮기는 중", 0.97);
            Commit(root, staging, neededFiles, repair, journal);
            // By now Commit has moved the files out, so only empty leftovers are removed.
            Directory.Delete(staging, true);

            // 서버 정보·목록 사본은 임시 파일을 거쳐 덮어쓴다.
            WriteRootFile(root, "Trickster(Cookie).tposeidon-server", Product.DescriptorBytes, marker, journal);
            // This copy is what Uninstall later re-parses against marker.ManifestSha256 to decide
            // which game files to delete.
            WriteRootFile(root, "TalneTix.manifest.json", raw, marker, journal);

            if (_options.SelfExePath is { } self && File.Exists(self))
            {
                var copy = Path.Combine(root, "TalneTixSetup.exe");
                // Skips the copy when setup is already running from the root copy, since copying a
                // file onto itself would fail; the name is still recorded as owned either way.
                if (!LauncherSettingsMerger.SamePath(self, copy))
                    File.Copy(self, copy, true);
                AddOwned(marker, journal, "TalneTixSetup.exe");
            }

            var clientDir = Path.Combine(root, "client");
            // Resolve keeps the manifest-supplied launcher path inside root\launcher.
            var launcher = PathSafety.Resolve(Path.Combine(root, "launcher"), manifest.LauncherExecutable);
            var descriptor = Path.Combine(root, "Trickster(Cookie).tposeidon-server");

            if (_options.LauncherSettingsPath is { } settingsPath)
            {
                Report("런처 설정을 준비하는 중", 0.98);
                var record = LauncherSettingsMerger.Merge(settingsPath, clientDir, _clock());
                journal.SettingsRecord = record;
                // Only when the settings file is the same one recorded earlier; a different path
                // starts a fresh record.
                if (marker.LauncherSettings is { } previous && LauncherSettingsMerger.SamePath(previous.Path, record.Path))
                {
                    // 복구 때는 처음 설치할 때의 기록을 이어받아 제거 시 원래 상태로 되돌린다.
                    record.FileExistedBefore = previous.FileExistedBefore;
                    record.CreatedDirectory = previous.CreatedDirectory;
                    record.BackupPath = previous.BackupPath ?? record.BackupPath;
                    // The flags are OR-ed so a change made by any earlier run is still reverted on
                    // uninstall.
                    record.AddedServer |= previous.AddedServer;
                    record.SetSelectedServer |= previous.SetSelectedServer;
                    record.SetClientFolder |= previous.SetClientFolder;
                }
                marker.LauncherSettings = record;
                if (record.Note != null)
                    notes.Add(record.Note);
            }

            var icon = manifest.ClientIcon == null ? launcher : PathSafety.Resolve(clientDir, manifest.ClientIcon);

            // 바로가기만 있는 Trickster(Cookie) 폴더는 사용자가 둔 것이 아니므로 제거 시 지워도 된다.
            var folder = _options.StartMenuPrograms;
            if (folder != null)
            {
                var menu = Path.Combine(folder, "Trickster(Cookie)");
                // Only a folder this run creates is recorded, so uninstall and rollback never
                // remove a Start menu folder that was already there.
                if (!Directory.Exists(menu))
                {
                    Directory.CreateDirectory(menu);
                    journal.CreatedFolders.Add(menu);
                    AddUnique(marker.CreatedFolders, menu);
                }
                CreateShortcut(Path.Combine(menu, "Trickster(Cookie).lnk"), launcher, "", icon, root, marker, journal, notes);
            }
            // The desktop folder is used only if it exists; it is never created.
            if (_options.DesktopDirectory is { } desktop && Directory.Exists(desktop))
                CreateShortcut(Path.Combine(desktop, "Trickster(Cookie).lnk"), launcher, "", icon, root, marker, journal, notes);

            if (_options.UninstallRegistryKey is { } uninstallKey)
            {
                // A false return means an entry with this key points at another location, and it
                // is left alone.
                if (WriteUninstallEntry(uninstallKey, root, icon, manifest))
                {
                    journal.RegistryKey = uninstallKey;
                    marker.UninstallRegistryKey = uninstallKey;
                }
                else
                {
                    notes.Add("같은 이름의 다른 '앱 및 기능' 항목이 있어 등록하지 않았습니다.");
                }
            }

            // 성공은 가장 마지막에 확정한다. 그래서 전원이 꺼지거나 강제 종료되어도 다시 실행하면 복구된다.
            marker.State = "installed";
            // State, hash and time are written together in one marker write, after every other
            // step has succeeded.
            marker.ManifestSha256 = manifestSha;
            marker.InstalledUtc = DateTime.UtcNow.ToString("O");
            marker.Write(root);

            Report("설치가 끝났습니다", 1);
            return new InstallResult
            {
                InstallRoot = root,
                LauncherExecutable = launcher,
                DescriptorPath = descriptor,
                Shortcuts = marker.Shortcuts.ToList(),
                Notes = notes,
                DownloadedChunks = needed.Count,
                VerifiedFiles = verifiedFiles,
                WasRepair = repair,
            };
        }
        catch
        {
            // Runs for any exception, including cancellation, and the original exception is
            // rethrown afterwards.
            Rollback(root, staging, repair, marker, journal);
            throw;
        }
    }

    /// <summary>조각에 들어 있는 파일이 모두 목록 해시와 같아야 조각을 건너뛴다.</summary>
    private bool ChunkSatisfied(string root, PayloadManifest manifest, ManifestChunk chunk, CancellationToken ct)
    {
        // Files are matched to the chunk by name ignoring case, the same rule InstallAsync uses.
        foreach (var file in manifest.Files.Where(f => string.Equals(f.Chunk, chunk.Name, StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();
            var path = PathSafety.Resolve(Path.Combine(root, file.Target), file.Path);
            if (!Matches(path, file))
            {
                // 치환된 파일은 원본 백업이 목록과 같고 파일이 남아 있으면 그대로 둔다.
                if (!Matches(path + ".tposeidon-original", file) || !File.Exists(path))
                    return false;
            }
        }
        return true;
    }

    private static bool Matches(string path, ManifestFile file)
    {
        var fi = new FileInfo(path);
        // A reparse point never matches, so a linked file is always fetched and replaced rather
        // than trusted.
        return fi.Exists && fi.Length == file.Size && (fi.Attributes & FileAttributes.ReparsePoint) == 0
            && string.Equals(PayloadManifest.Sha256File(path), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------- 커밋

    private static void Commit(string root, string staging, List<ManifestFile> files, bool repair, Journal journal)
    {
        // Targets fixes which top-level folders are committed; a target with nothing staged is
        // skipped.
        foreach (var target in PayloadManifest.Targets)
        {
            var tempRoot = Path.Combine(staging, target);
            if (!Directory.Exists(tempRoot))
                continue;
            var livePath = Path.Combine(root, target);
            // In a first install the root was empty, so whole folders move in one step and are
            // journaled; the file-by-file branch below is reached in repair or when the live
            // folder already exists.
            if (!repair && !Directory.Exists(livePath))
            {
                Directory.Move(tempRoot, livePath);
                journal.MovedDirectories.Add(livePath);
                continue;
            }

            // 복구 중이거나 폴더가 이미 있으면 파일 단위로 덮어쓴다.
            foreach (var file in files.Where(f => f.Target == target))
            {
                var source = PathSafety.Resolve(tempRoot, file.Path);
                var destination = PathSafety.Resolve(livePath, file.Path);
                // Refuses to write through a junction or link between the root and the
                // destination.
                PathSafety.EnsureNoReparseBetween(root, destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Overwrites the live file, replacing any damaged copy found during the repair
                // check.
                File.Move(source, destination, true);
            }
        }
    }

    private void Rollback(string root, string staging, bool repair, InstallMarker marker, Journal journal)
    {
        // Staging is removed in every case, including repair.
        TryDo(() => { if (Directory.Exists(staging)) Directory.Delete(staging, true); });
        if (repair)
            return; // 복구가 설치완료 표식 전에 실패해도 이미 설치된 패키지는 지우지 않는다.

        // Undo runs roughly in reverse order of creation: payload folders, root files, shortcuts,
        // folders, settings, registry, then the marker.
        foreach (var directory in journal.MovedDirectories)
            TryDo(() => Directory.Delete(directory, true));
        foreach (var file in journal.WrittenRootFiles)
            TryDo(() => File.Delete(Path.Combine(root, file)));
        // The journal holds only shortcuts that did not exist before this run, so replaced links
        // stay.
        foreach (var link in journal.Shortcuts)
            TryDo(() => File.Delete(link));
        foreach (var folder in journal.CreatedFolders)
            TryDo(() => DeleteIfEmpty(folder, new UninstallResult()));
        if (journal.SettingsRecord is { } settings)
            TryDo(() => LauncherSettingsMerger.Revert(settings, _clock()));
        if (journal.RegistryKey is { } key)
            TryDo(() => RemoveUninstallEntry(key, root, new UninstallResult()));
        // Deleting the marker means the next run treats the root as a fresh install.
        TryDo(() => File.Delete(InstallMarker.PathIn(root)));

        // 이번에 만들지 않은 루트나 사용자 파일은 절대 지우지 않는다.
        if (journal.CreatedRoot || marker.CreatedRoot)
            TryDo(() => { if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root); });
    }

    private static void WriteRootFile(string root, string name, byte[] bytes, InstallMarker marker, Journal journal)
    {
        var path = Path.Combine(root, name);
        PathSafety.EnsureNoReparseBetween(root, path);
        // Writing to a temporary name and then moving it over the target keeps a crash mid-write
        // from leaving a truncated file under the real name.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, true);
        AddOwned(marker, journal, name);
    }

    private static void AddOwned(InstallMarker marker, Journal journal, string name)
    {
        // The marker list is deduplicated because it persists across repairs; the journal list
        // covers only this run.
        AddUnique(marker.OwnedRootFiles, name);
        journal.WrittenRootFiles.Add(name);
    }

    private static void AddUnique(List<string> list, string value)
    {
        if (!list.Contains(value, StringComparer.OrdinalIgnoreCase))
            list.Add(value);
    }

    // ------------------------------------------------------- 바로가기/등록

    private static void CreateShortcut(string linkPath, string target, string arguments, string icon, string root,
        InstallMarker marker, Journal journal, List<string> notes)
    {
        // A link already recorded in the marker is ours and is simply rewritten.
        if (File.Exists(linkPath) && !marker.Shortcuts.Contains(linkPath, StringComparer.OrdinalIgnoreCase))
        {
            // 같은 이름의 바로가기가 이미 다른 곳을 가리키면 건드리지 않는다.
            string? existing = null;
            try { existing = ShellLink.Read(linkPath).Target; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException) { }
            // An unreadable link counts as foreign. Only a link pointing inside the root is
            // treated as a stale copy of ours and rewritten.
            if (existing == null || !PathSafety.IsInside(root, existing))
            {
                notes.Add("같은 이름의 다른 바로가기가 있어 그대로 두었습니다: " + linkPath);
                return;
            }
        }
        var existed = File.Exists(linkPath);
        ShellLink.Create(linkPath, target, arguments, Path.GetDirectoryName(target), "Trickster(Cookie)", icon);
        // A pre-existing link that gets rewritten is not journaled, so rollback will not delete
        // it.
        if (!existed)
            journal.Shortcuts.Add(linkPath);
        AddUnique(marker.Shortcuts, linkPath);
    }

    private static void RemoveShortcutIfOurs(string link, string root, UninstallResult result)
    {
        if (!File.Exists(link))
            return;
        string? target = null;
        try { target = ShellLink.Read(link).Target; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException) { }
        // Deleted only while it still points inside the root; a retargeted or unreadable link is
        // kept and reported.
        if (target != null && PathSafety.IsInside(root, target))
        {
            File.Delete(link);
            result.Removed.Add(link);
        }
        else
        {
            result.Kept.Add(link);
            result.Notes.Add("바로가기가 다른 곳을 가리키게 바뀌어 지우지 않았습니다: " + link);
        }
    }

    /// <summary>표시 이름만 보고 직접 만든 항목을 지우지 않도록, 같은 설치 위치가 기록된 항목만 덮어쓰거나 지운다.</summary>
    private static bool WriteUninstallEntry(string key, string root, string icon, PayloadManifest manifest)
    {
        using (var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
        {
            // An existing key whose InstallLocation differs from root is left alone and nothing is
            // written.
            if (existing != null
                && !LauncherSettingsMerger.SamePath(existing.GetValue("InstallLocation") as string, root))
                return false;
        }
        using var subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key, true)!;
        var setup = Path.Combine(root, "TalneTixSetup.exe");
        subkey.SetValue("DisplayName", "Trickster(Cookie)");
        subkey.SetValue("DisplayIcon", icon);
        subkey.SetValue("InstallLocation", root);
        subkey.SetValue("Publisher", "Trickster(Cookie)");
        subkey.SetValue("DisplayVersion", "1.0.0");
        // Both commands point at the setup copy written into the root earlier in the install.
        subkey.SetValue("UninstallString", $"\"{setup}\" --uninstall --install-root \"{root}\"");
        subkey.SetValue("QuietUninstallString", $"\"{setup}\" --uninstall --quiet --install-root \"{root}\"");
        subkey.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
        subkey.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        // Size is in KB as a DWORD, clamped to int.MaxValue. Example: 20 GiB of files gives
        // 20971520.
        subkey.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, manifest.TotalFileBytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
        return true;
    }

    private static void RemoveUninstallEntry(string key, string root, UninstallResult result)
    {
        bool ours;
        using (var subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
        {
            if (subkey == null)
                return;
            // The key is closed before deletion; ownership is decided solely by the recorded
            // install location.
            ours = LauncherSettingsMerger.SamePath(subkey.GetValue("InstallLocation") as string, root);
        }
        if (ours)
        {
            // Passing false means a key already gone causes no error.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
            result.Removed.Add("HKCU\\" + key);
        }
    }

    // ---------------------------------------------------------------- 제거

    public UninstallResult Uninstall()
    {
        var root = NormalizeRoot(_options.InstallRoot);
        var result = new UninstallResult();
        if (!Directory.Exists(root))
            throw new InstallerException("설치 폴더가 없습니다: " + root, 10);
        // Refusing a reparse-point root keeps deletion from following a link elsewhere.
        PathSafety.EnsureNotReparse(root);

        // 설치기가 만들지 않았으면 아무것도 지우지 않는다(예: 게임이 이미 설치된 폴더).
        var marker = InstallMarker.TryRead(root)
            ?? throw new InstallerException("이 설치기가 만든 설치 표식이 없어 아무것도 지우지 않았습니다.", 10);

        // Shortcuts go first, so the Start menu folder is already empty when CreatedFolders is
        // checked.
        foreach (var link in marker.Shortcuts)
            RemoveShortcutIfOurs(link, root, result);
        foreach (var folder in marker.CreatedFolders)
            DeleteIfEmpty(folder, result);

        if (marker.LauncherSettings is { } settings)
        {
            var note = LauncherSettingsMerger.Revert(settings, _clock());
            result.Notes.Add(note ?? "런처 설정에서 Trickster(Cookie) 항목만 되돌렸습니다: " + settings.Path);
        }
        if (marker.UninstallRegistryKey is { } key)
            RemoveUninstallEntry(key, root, result);

        // 지우기 전에 반드시 보관해 둔 설치 목록 사본(SHA-256 일치)으로 만든 것만 지운다.
        var manifestCopy = Path.Combine(root, "TalneTix.manifest.json");
        PayloadManifest? recorded = null;
        // With no recorded hash, as after an interrupted first install, recorded stays null and no
        // game files are deleted.
        if (File.Exists(manifestCopy) && marker.ManifestSha256 is { } recordedSha)
        {
            try { recorded = PayloadManifest.ParsePinned(File.ReadAllBytes(manifestCopy), recordedSha); }
            catch (InstallerException) { result.Notes.Add("설치 목록 사본이 바뀌어 게임 파일은 지우지 않았습니다."); }
        }
        if (recorded != null)
        {
            foreach (var file in recorded.Files)
            {
                var path = PathSafety.Resolve(Path.Combine(root, file.Target), file.Path);
                // Checked before each delete so deletion never passes through a link placed inside
                // the tree.
                PathSafety.EnsureNoReparseBetween(root, path);
                DeleteFile(path, result);
                // The ".tposeidon-original" backup next to each file is removed too.
                DeleteFile(path + ".tposeidon-original", result);
            }
            // 빈 폴더만 정리한다. 사용자가 만든 파일이 있는 폴더는 남긴다.
            foreach (var target in PayloadManifest.Targets)
                RemoveEmptyTree(Path.Combine(root, target), result);
        }

        // 중단된 설치·복구가 남긴 작업 폴더를 지운다.
        foreach (var tempDir in Directory.EnumerateDirectories(root, ".staging-*"))
            if ((new DirectoryInfo(tempDir).Attributes & FileAttributes.ReparsePoint) == 0)
            {
                Directory.Delete(tempDir, true);
                result.Removed.Add(tempDir);
            }

        foreach (var name in marker.OwnedRootFiles)
        {
            var path = PathSafety.Resolve(root, name);
            // The running setup cannot delete its own exe, so the path is handed back for the
            // caller to remove after exit.
            if (Environment.ProcessPath is { } me && LauncherSettingsMerger.SamePath(me, path))
                result.PendingSelfDelete = path; // 자기 자신은 직접 지울 수 없다.
            else
                DeleteFile(path, result);
        }
        DeleteFile(InstallMarker.PathIn(root), result);

        var leftovers = Directory.EnumerateFileSystemEntries(root).Where(p =>
            !LauncherSettingsMerger.SamePath(p, result.PendingSelfDelete)).ToList();
        // The root goes only if it is empty, nothing is pending, and the installer created it.
        if (leftovers.Count == 0 && result.PendingSelfDelete == null && marker.CreatedRoot)
        {
            Directory.Delete(root);
            result.RootRemoved = true;
        }
        else
        {
            // At most 20 leftover paths are listed to keep the result short.
            foreach (var keep in leftovers.Take(20))
                result.Kept.Add(keep);
            if (leftovers.Count > 0)
                result.Notes.Add("설치기가 만들지 않은 파일(예: 게임 스크린샷)은 지우지 않고 남겨 두었습니다.");
        }
        return result;
    }

    private static void DeleteFile(string path, UninstallResult result)
    {
        if (File.Exists(path))
        {
            // Clearing attributes first lets read-only files be deleted.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            result.Removed.Add(path);
        }
    }

    private static void DeleteIfEmpty(string folder, UninstallResult result)
    {
        // Non-recursive: a folder holding anything, including user files, stays.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
            result.Removed.Add(folder);
        }
    }

    private static void RemoveEmptyTree(string folder, UninstallResult result)
    {
        // Reparse points are neither entered nor deleted, so linked content is never touched.
        if (!Directory.Exists(folder) || (new DirectoryInfo(folder).Attributes & FileAttributes.ReparsePoint) != 0)
            return;
        // Depth-first, so a parent emptied by removing its children is then removed itself.
        foreach (var sub in Directory.EnumerateDirectories(folder))
            RemoveEmptyTree(sub, result);
        DeleteIfEmpty(folder, result);
    }

    // ---------------------------------------------------------------- 표시

    private static long FreeBytes(string root)
    {
        var drive = Path.GetPathRoot(Path.GetFullPath(root));
        // Without a drive root this returns 0, so any positive requirement fails the space check.
        return drive != null ? new DriveInfo(drive).AvailableFreeSpace : 0;
    }

    /// <summary>
    /// Example: 1610612736 bytes prints "1.50 GB", with the current culture's decimal separator.
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";

    /// <summary>
    /// Maps work done into 0.02 to 0.97, leaving the ends for the fixed start and finish messages.
    /// Example: half done gives 0.02 + 0.475 = 0.495.
    /// </summary>
    private static double Fraction(long done, long total) => total > 0 ? Math.Clamp(0.02 + 0.95 * done / total, 0, 0.97) : 0;

    private void Report(string message, double fraction) => _progress?.Report(new InstallProgress(message, fraction));

    private static void TryDo(Action action)
    {
        // Only I/O, access and installer errors are swallowed, so one failed undo step does not
        // stop the rest of the rollback.
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InstallerException) { }
    }

    /// <summary>커밋 중 터진 경우에 되돌릴 기록장.</summary>
    private sealed class Journal
    {
        /// <summary>
        /// Set only when this run created the root.
        /// </summary>
        public bool CreatedRoot { get; set; }
        public List<string> MovedDirectories { get; } = new();
        public List<string> WrittenRootFiles { get; } = new();
        public List<string> Shortcuts { get; } = new();
        public List<string> CreatedFolders { get; } = new();
        public LauncherSettingsRecord? SettingsRecord { get; set; }
        public string? RegistryKey { get; set; }
    }
}
