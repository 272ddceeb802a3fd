/*
 * End-to-end tests of the installer engine, its command line and the setup's progress reporter.
 * Each engine test builds a TestPayload and installs from it, then inspects the install root, the
 * recorded download requests, the shortcuts and the launcher settings file. Install, repair and
 * uninstall tests trace one payload through successive runs. Failure tests check both the exit
 * code and that nothing is left behind.
 */
using System.Text.Json.Nodes;
using TalneTix.Installer;
using TalneTix.Setup;
using Xunit;

namespace TalneTix.Tests;

public class InstallEngineTests
{
    /// <summary>
    /// Same name as Product.ServerName plus ".lnk", so a file placed here collides with the desktop
    /// shortcut the installer would make.
    /// </summary>
    private const string LinkName = "Trickster(Cookie).lnk";

    [Fact]
    public async Task Install_FreshRoot_LeavesPayloadMarkerShortcutsAndSettings()
    {
        using var payload = new TestPayload();
        var result = await payload.InstallAsync();

        var root = payload.Root;
        Assert.False(result.WasRepair);
        Assert.Equal("maps", File.ReadAllText(Path.Combine(root, "client", "data", "maps.txt")));
        Assert.Equal("installed", InstallMarker.TryRead(root)!.State);
        Assert.Equal(payload.ManifestSha, PayloadManifest.Sha256File(Path.Combine(root, "TalneTix.manifest.json")));
        Assert.Equal(Product.DescriptorBytes, File.ReadAllBytes(result.DescriptorPath));
        Assert.True(File.Exists(Path.Combine(root, "TalneTixSetup.exe")));
        Assert.Equal(2, result.Shortcuts.Count);
        Assert.All(result.Shortcuts, link => Assert.Equal(result.LauncherExecutable, ShellLink.Read(link).Target));
        var settings = JsonNode.Parse(File.ReadAllText(payload.Settings))!;
        Assert.Equal(Product.ServerName, (string?)settings["selectedServer"]);
        Assert.Equal(Path.Combine(root, "client"), (string?)settings["clientFolder"]);
    }

    [Fact]
    public async Task Repair_DamagedFile_FetchesOnlyItsChunk()
    {
        using var payload = new TestPayload();
        await payload.InstallAsync();
        var damaged = Path.Combine(payload.Root, "launcher", "tPoseidon.exe");
        File.WriteAllText(damaged, "broken");
        // Cleared so that only the repair run's fetches are compared below.
        payload.Requests.Clear();

        var result = await payload.InstallAsync();

        Assert.True(result.WasRepair);
        Assert.Equal(1, result.DownloadedChunks);
        // Only the manifest and the one chunk holding the damaged file are fetched; the intact
        // client chunk is not downloaded again.
        Assert.Equal(["manifest.json", "launcher.zip"], payload.Requests);
        Assert.Equal("launcher", File.ReadAllText(damaged));
    }

    [Fact]
    public async Task Uninstall_RemovesOnlyRecordedItems_AndRevertsSettings()
    {
        using var payload = new TestPayload();
        Directory.CreateDirectory(Path.GetDirectoryName(payload.Settings)!);
        // Merge adds our server, selects it and sets clientFolder; revert removes our server,
        // restores "Other" from the backup and drops clientFolder, which the original lacked, so
        // the file must equal this text again.
        const string original = """{"servers":[{"name":"Other","address":"other:1"}],"selectedServer":"Other","theme":"dark"}""";
        File.WriteAllText(payload.Settings, original);
        var options = payload.Options();
        var installed = await payload.InstallAsync(options);
        var userFile = Path.Combine(payload.Root, "client", "screenshot.png");
        File.WriteAllText(userFile, "mine");

        var result = new InstallEngine(options).Uninstall();

        // The user's file keeps client and the root alive; every installer-owned file and folder
        // besides them is gone.
        Assert.Equal(["client", "screenshot.png"], Directory.EnumerateFileSystemEntries(payload.Root, "*", SearchOption.AllDirectories)
            .Select(Path.GetFileName));
        Assert.False(result.RootRemoved);
        Assert.All(installed.Shortcuts, link => Assert.False(File.Exists(link)));
        Assert.False(Directory.Exists(Path.Combine(payload.StartMenu, "Trickster(Cookie)")));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(original), JsonNode.Parse(File.ReadAllText(payload.Settings))));

        // Without the user's file the root this run created goes too.
        Directory.Delete(payload.Root, true);
        await payload.InstallAsync(options);
        Assert.True(new InstallEngine(options).Uninstall().RootRemoved);
        Assert.False(Directory.Exists(payload.Root));
    }

    [Theory]
    [InlineData("--payload-base", "http://example.com/")]
    [InlineData("--uninstall-reg-key", @"Software\..\Run")]
    [InlineData("--bogus")]
    [InlineData("--log")]
    public void CommandLine_BadArguments_AreUserErrors(params string[] args)
    {
        var ex = Assert.Throws<InstallerException>(() => SetupCommandLine.Parse(args));
        Assert.Equal((int)ExitCodes.UserError, ex.ExitCode);
    }

    [Fact]
    public void CommandLine_NoSwitches_ClearWhatTheyName()
    {
        var o = SetupCommandLine.Parse(["--no-start-menu", "--no-desktop-shortcut", "--no-launcher-settings",
            "--no-uninstall-entry", "--no-self-copy"]).Options;
        Assert.All(new[] { o.StartMenuPrograms, o.DesktopDirectory, o.LauncherSettingsPath, o.UninstallRegistryKey, o.SelfExePath },
            Assert.Null);
    }

    [Fact]
    public async Task Integrity_WrongPin_FailsWithNothingLeft()
    {
        using var payload = new TestPayload();
        var options = payload.Options();
        // A well-formed pin that differs from the manifest's hash, so ParsePinned refuses the
        // manifest.
        options.PinnedManifestSha256 = new string('0', 64);

        var ex = await Assert.ThrowsAsync<IntegrityException>(() => payload.InstallAsync(options));

        Assert.Equal(5, ex.ExitCode);
        Assert.False(Directory.Exists(payload.Root));
        // The run stops after the manifest, before any chunk request or folder creation.
        Assert.Equal(["manifest.json"], payload.Requests);
    }

    [Fact]
    public async Task Integrity_TamperedChunk_RollsBack()
    {
        using var payload = new TestPayload();
        var chunk = Path.Combine(payload.Dir, "launcher.zip");
        var bytes = File.ReadAllBytes(chunk);
        // Flipping one bit changes the chunk's SHA-256, so verification fails after download and
        // the run rolls back.
        bytes[40] ^= 1;
        File.WriteAllBytes(chunk, bytes);

        var ex = await Assert.ThrowsAsync<IntegrityException>(() => payload.InstallAsync());

        Assert.Equal(5, ex.ExitCode);
        Assert.False(Directory.Exists(payload.Root));
        // The rollback also leaves no launcher settings file where none existed.
        Assert.False(File.Exists(payload.Settings));
    }

    [Fact]
    public async Task Download_LeftoverOfRightSizeButWrongContent_IsFetchedAgain()
    {
        using var payload = new TestPayload();
        var chunk = File.ReadAllBytes(Path.Combine(payload.Dir, "launcher.zip"));
        var destination = Path.Combine(payload.Dir, "left", "launcher.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A leftover of exactly the right length but all zero bytes; length alone must not make it
        // pass.
        File.WriteAllBytes(destination, new byte[chunk.Length]);

        using (var downloader = new Downloader(payload.Base))
            await downloader.DownloadVerifiedAsync("launcher.zip", destination, chunk.Length,
                PayloadManifest.Sha256Hex(chunk), null, CancellationToken.None);

        // The download replaced the leftover with bytes whose hash matches.
        Assert.Equal(chunk, File.ReadAllBytes(destination));
    }

    [Fact]
    public async Task Install_RefusesRootsAndSpace_BeforeDownloadingChunks()
    {
        using var payload = new TestPayload();
        // Pretends one byte is free, so the space check fails with DiskFull (6).
        var options = payload.Options("--test-free-space", "1");
        Assert.Equal(6, (await Assert.ThrowsAsync<InstallerException>(() => payload.InstallAsync(options))).ExitCode);
        Assert.False(Directory.Exists(payload.Root));

        Directory.CreateDirectory(payload.Root);
        File.WriteAllText(Path.Combine(payload.Root, "save.dat"), "foreign");
        // A root holding a file the installer did not put there is a folder conflict (3) and is
        // left as found.
        Assert.Equal(3, (await Assert.ThrowsAsync<InstallerException>(() => payload.InstallAsync())).ExitCode);

        // A drive root and the user profile are both refused as install folders (2).
        foreach (var refused in new[] { Path.GetPathRoot(payload.Dir)!, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) })
        {
            options.InstallRoot = refused;
            Assert.Equal(2, (await Assert.ThrowsAsync<InstallerException>(() => payload.InstallAsync(options))).ExitCode);
        }
        // Requests were never cleared, so one manifest fetch in all four runs means the conflict
        // and refused-root checks fire before the manifest is even requested.
        Assert.Equal(["manifest.json"], payload.Requests);
        Assert.Equal("foreign", File.ReadAllText(Path.Combine(payload.Root, "save.dat")));
    }

    [Fact]
    public async Task Extract_ZipSlipEntry_IsRefused()
    {
        // An entry whose ".." segments would climb out of its target folder.
        using var payload = new TestPayload(zip => zip.CreateEntry("../../escaped.txt"));
        await Assert.ThrowsAsync<UnsafePathException>(() => payload.InstallAsync());
        Assert.False(File.Exists(Path.Combine(payload.Dir, "escaped.txt")));
        Assert.False(Directory.Exists(payload.Root));
    }

    [Fact]
    public async Task Extract_LinkEntry_IsRefused()
    {
        // The high 16 bits of ExternalAttributes carry a Unix mode whose file type is symbolic
        // link.
        using var payload = new TestPayload(zip => zip.CreateEntry("data/link").ExternalAttributes = unchecked((int)0xA1FF0000));
        await Assert.ThrowsAsync<UnsafePathException>(() => payload.InstallAsync());
        Assert.False(Directory.Exists(payload.Root));
    }

    [Fact]
    public async Task Install_ForeignShortcutOfSameName_IsKeptWithNote()
    {
        using var payload = new TestPayload();
        var options = payload.Options();
        var foreign = Path.Combine(payload.Desktop, LinkName);
        var elsewhere = Path.Combine(payload.Dir, "other", "game.exe");
        ShellLink.Create(foreign, elsewhere, null, null, null, null);

        var result = await payload.InstallAsync(options);

        Assert.Equal(elsewhere, ShellLink.Read(foreign).Target);
        Assert.DoesNotContain(foreign, result.Shortcuts);
        Assert.Contains(result.Notes, note => note.Contains(foreign));
        new InstallEngine(options).Uninstall();
        Assert.True(File.Exists(foreign));
    }

    [Fact]
    public void SyncProgress_DropsRepeatsOfTheSameWholePercent()
    {
        var seen = new List<double>();
        var progress = new SyncProgress(p => seen.Add(p.Fraction));
        // Truncated to whole percents these give 45, 45, 46, 46, so the second and fourth reports
        // are dropped.
        foreach (var fraction in new[] { 0.451, 0.459, 0.465, 0.465 })
            progress.Report(new InstallProgress("", fraction));
        Assert.Equal([0.451, 0.465], seen);
    }
}
