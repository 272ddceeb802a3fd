/*
 * Entry point that parses the command line, opens a log, and then takes one of four paths: quiet
 * install, quiet uninstall, uninstall through message boxes, or the install window. Quiet runs
 * report only through the exit code, the log and the parent console, while windowed runs report
 * through dialogs. The quiet install blocks on InstallEngine and feeds it a synchronous progress
 * sink that logs whole percents. After an uninstall succeeds, a path returned by the engine may
 * name the running installer, and a hidden shell is started to delete it after a short delay.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using TalneTix.Installer;

namespace TalneTix.Setup;

/// <summary>
/// 설치기 진입점. --quiet 이면 창 없이, 아니면 창을 띄워 설치하거나 제거한다.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Attaching with -1 joins the console of the parent process, so output from a quiet run can
    /// reach the shell that started it.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);

    /// <summary>Mono 등 kernel32 가 없는 곳에서는 이미 콘솔에 붙어 있으므로 그냥 지나간다.</summary>
    private static void AttachParentConsole()
    {
        try { AttachConsole(-1); } catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
    }

    [STAThread]
    static int Main(string[] args)
    {
        SetupCommandLine command;
        try { command = SetupCommandLine.Parse(args); }
        catch (InstallerException ex)
        {
            // Parsing failed, so there is no command to ask; the raw arguments are scanned for
            // --quiet to choose between console and dialog, and only that exact spelling is
            // checked here, not /quiet.
            if (args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase)))
            {
                AttachParentConsole();
                Console.Error.WriteLine(ex.Message);
            }
            else
            {
                MessageBox.Show(ex.Message + "\n\n" + SetupCommandLine.Usage,
                    "Trickster(Cookie)", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Errors raised by Parse itself all carry ExitCodes.UserError.
            return ex.ExitCode;
        }

        // A quiet run joins the parent console before anything is written, because the first use
        // of Console.Out fixes where it writes.
        if (command.Quiet)
            AttachParentConsole();

        // The log is opened before any mode is chosen, so every run, help included, gets its start
        // line; without --log it goes to the user's temp folder.
        var log = new SetupLog(command.LogPath ?? Path.Combine(Path.GetTempPath(),
            "TalneTixSetup.log"));
        log.Write($"TalneTixSetup 시작 (test build: {SetupCommandLine.IsTestBuild}, " +
                  $"payload: {command.Options.PayloadBase}, root: {command.Options.InstallRoot})", echo: true);

        // In quiet mode help takes precedence over uninstall, and uninstall over install.
        if (command.Quiet)
        {
            if (command.Help)
            {
                Console.Out.WriteLine(SetupCommandLine.Usage);
                return (int)ExitCodes.Success;
            }
            return command.Uninstall ? RunQuietUninstall(command, log) : RunQuietInstall(command, log);
        }

        // 창 모드의 도움말은 메시지 상자로 보여 준다.
        if (command.Help)
        {
            MessageBox.Show(SetupCommandLine.Usage, "Trickster(Cookie)");
            return (int)ExitCodes.Success;
        }

        // The windowed help box above is shown before these settings are applied; the uninstall
        // dialogs and the install window come after them.
        ApplicationConfiguration.Initialize();
        if (command.Uninstall)
            return RunInteractiveUninstall(command, log);

        // The form runs the install itself and sets ExitCode, which stays Cancelled if the window
        // is closed before any install finishes.
        using var form = new SetupForm(command, log);
        Application.Run(form);
        return form.ExitCode;
    }

    /// <summary>무인 설치. 결과는 종료 코드로만 알린다.</summary>
    private static int RunQuietInstall(SetupCommandLine command, SetupLog log)
    {
        // Progress goes only to the log file (echo false), at most one line per whole percent
        // because SyncProgress drops repeats.
        var progress = new SyncProgress(p =>
            log.Write($"[{p.Fraction:P0}] {p.Message}", echo: false));

        try
        {
            var engine = new InstallEngine(command.Options, progress);
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so the catch clauses below match InstallerException and the
            // others directly.
            var result = engine.InstallAsync().GetAwaiter().GetResult();
            log.Write($"설치 완료: {result.InstallRoot} (repair={result.WasRepair}, " +
                      $"chunks={result.DownloadedChunks}, verified={result.VerifiedFiles})", echo: true);
            foreach (var note in result.Notes)
                log.Write("참고: " + note, echo: true);
            return (int)ExitCodes.Success;
        }
        catch (InstallerException ex)
        {
            log.Write($"설치 실패(코드 {ex.ExitCode}): {ex.Message}", echo: true);
            return ex.ExitCode;
        }
        catch (OperationCanceledException)
        {
            log.Write("설치 취소", echo: true);
            return (int)ExitCodes.Cancelled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Raw IO and access errors map to WriteFailure; any other exception type is not caught
            // here and leaves Main.
            log.Write("설치 실패: " + ex.GetType().Name + ": " + ex.Message, echo: true);
            return (int)ExitCodes.WriteFailure;
        }
    }

    /// <summary>무인 제거. 안내는 콘솔과 로그로 낸다(메시지창은 두지 않는다).</summary>
    private static int RunQuietUninstall(SetupCommandLine command, SetupLog log)
    {
        try
        {
            // Uninstall gets no progress sink; its outcome is read from the returned
            // UninstallResult.
            var engine = new InstallEngine(command.Options, null);
            var result = engine.Uninstall();
            log.Write($"제거 완료: 지운 항목 {result.Removed.Count}개, 남긴 항목 {result.Kept.Count}개, " +
                      $"폴더 삭제={result.RootRemoved}", echo: true);
            foreach (var note in result.Notes)
                log.Write("참고: " + note, echo: true);
            // Each kept item is logged and echoed so an unattended caller can see what was left in
            // place.
            foreach (var keep in result.Kept)
                log.Write("남김: " + keep, echo: true);

            // Self-delete is scheduled only on success; when InstallerException is thrown the
            // installer file stays.
            ScheduleSelfDelete(result);
            return (int)ExitCodes.Success;
        }
        catch (InstallerException ex)
        {
            log.Write($"제거 실패(코드 {ex.ExitCode}): {ex.Message}", echo: true);
            return ex.ExitCode;
        }
    }

    /// <summary>창을 띄운 제거.</summary>
    private static int RunInteractiveUninstall(SetupCommandLine command, SetupLog log)
    {
        var root = command.Options.InstallRoot;
        var confirm = MessageBox.Show(
            $"Trickster(Cookie) 를 이 PC에서 제거할까요?\n\n{root}\n\n" +
            "설치기가 설치한 파일과 바로가기만 지웁니다.",
            "Trickster(Cookie)", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes returns Cancelled before an engine is created.
        if (confirm != DialogResult.Yes)
            return (int)ExitCodes.Cancelled;

        try
        {
            var engine = new InstallEngine(command.Options, null);
            var result = engine.Uninstall();
            log.Write($"제거 완료: 지운 항목 {result.Removed.Count}개, 남긴 항목 {result.Kept.Count}개", echo: true);

            var text = new StringBuilder("Trickster(Cookie) 제거를 마쳤습니다.");
            foreach (var note in result.Notes)
                text.Append("\n\n").Append(note);

            ScheduleSelfDelete(result);
            MessageBox.Show(text.ToString(), "Trickster(Cookie)",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return (int)ExitCodes.Success;
        }
        catch (InstallerException ex)
        {
            log.Write("제거 실패: " + ex.Message, echo: true);
            MessageBox.Show(ex.Message, "Trickster(Cookie)", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return ex.ExitCode;
        }
    }

    /// <summary>
    /// 설치기 자신은 지금 실행 중이라 지울 수 없다. 풀린 뒤에 지우라고 시킨다.
    /// </summary>
    private static void ScheduleSelfDelete(UninstallResult result)
    {
        // A null path means there is nothing to schedule, so no shell is started.
        var exe = result.PendingSelfDelete;
        if (exe is null) return;

        // 잠시 기다린 뒤 설치기 파일과 빈 폴더를 지우는 셸 명령을 창 없이 띄운다.
        var folder = Path.GetDirectoryName(exe)!;
        // Pinging the loopback address with -n 4 waits about three seconds, giving this process
        // time to exit and release its file; /d skips cmd AutoRun commands and /c exits when done;
        // del /f removes the file even if it is read-only, and rmdir without /s removes the folder
        // only if it is then empty.
        var command = $"/d /c ping 127.0.0.1 -n 4 >nul & del /f /q \"{exe}\" & rmdir \"{folder}\"";
        // The shell runs hidden with the temp folder as its current directory, so it does not
        // itself hold the folder it is about to remove; it is started and not waited on.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            Arguments = command,
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath(),
        });
    }
}

/// <summary>
/// 설치 기록을 파일에 덧붙이고, 원하면 콘솔에도 낸다.
/// </summary>
internal sealed class SetupLog
{
    /// <summary>
    /// Serializes file appends and console writes, so lines from different threads do not
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _path;

    public SetupLog(string path)
    {
        _path = path;
    }

    public void Write(string message, bool echo = true)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";

        lock (_gate)
        {
            // UTF-8 without a byte-order mark keeps repeated appends from inserting a BOM into the
            // middle of the file; IO and access failures are swallowed and do not reach the
            // caller.
            try { File.AppendAllText(_path, line + Environment.NewLine, new UTF8Encoding(false)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            if (echo)
            {
                // A failing console write is ignored in the same way, after the file append has
                // been tried.
                try { Console.Out.WriteLine(line); }
                catch (IOException) { }
            }
        }
    }
}
