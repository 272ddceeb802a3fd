/*
 * Install window that takes the desktop-shortcut choice, runs InstallEngine on a worker task and
 * shows its progress and outcome. The primary button starts the install and, after success, opens
 * the launcher. The secondary button cancels while an install is busy and closes the window
 * otherwise, and closing the window while busy becomes a cancel request. _busy, _cts and _result
 * hold the run state the handlers share, and Program reads ExitCode after the message loop ends.
 */
using System.Diagnostics;
using TalneTix.Installer;
using WinForms = System.Windows.Forms;

namespace TalneTix.Setup;

/// <summary>
/// 설치 창. 진행 상황을 보여 주고, 설치가 끝나면 런처를 열 수 있다.
/// </summary>
internal sealed class SetupForm : WinForms.Form
{
    private readonly SetupCommandLine _command;
    private readonly SetupLog _log;
    /// <summary>
    /// Exists only while an install runs: it is created in OnPrimaryAsync and disposed in that
    /// method's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only by a successful install; once set, the primary button opens the launcher instead.
    /// </summary>
    private InstallResult? _result;
    /// <summary>
    /// True from the start to the end of an install; it gates both the cancel path and window
    /// closing.
    /// </summary>
    private bool _busy;

    private readonly WinForms.Label _status = new()
    {
        AutoSize = false, Dock = WinForms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
    };

    /// <summary>
    /// A maximum of 1000 gives the bar steps of a tenth of a percent.
    /// </summary>
    private readonly WinForms.ProgressBar _bar = new()
    {
        Dock = WinForms.DockStyle.Fill, Minimum = 0, Maximum = 1000,
    };

    private readonly WinForms.CheckBox _desktop = new()
    {
        Text = "바탕화면에도 바로가기 만들기", Checked = true, AutoSize = true,
    };

    private readonly WinForms.Button _primary = new()
    {
        Text = "설치", AutoSize = true, MinimumSize = new(120, 36),
    };

    private readonly WinForms.Button _secondary = new()
    {
        Text = "취소", AutoSize = true, MinimumSize = new(100, 36),
    };

    /// <summary>
    /// Stays Cancelled until an install attempt ends; each retry overwrites it.
    /// </summary>
    public int ExitCode { get; private set; } = (int)ExitCodes.Cancelled;

    public SetupForm(SetupCommandLine command, SetupLog log)
    {
        _command = command;
        _log = log;

        Text = "Trickster(Cookie) 설치";
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new(560, 300);
        Font = new System.Drawing.Font("Malgun Gothic", 10f);
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is not null)
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { }

        // The six rows fill in the order controls are added: title, description, checkbox,
        // progress bar at 28 px, status at 48 px, and the button row taking the remaining height.
        var panel = new WinForms.TableLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill,
            Padding = new(20),
            ColumnCount = 1,
            RowCount = 6,
        };
        panel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        panel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        panel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        panel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 28));
        panel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 48));
        panel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 100));

        panel.Controls.Add(new WinForms.Label
        {
            Text = "Trickster(Cookie)",
            Font = new("Malgun Gothic", 16f, System.Drawing.FontStyle.Bold),
            AutoSize = true,
        });
        panel.Controls.Add(new WinForms.Label
        {
            Text = "게임과 공식 tPoseidon 런처를 이 PC의 내 사용자 폴더에 설치합니다.\n" +
                   "관리자 권한은 필요 없고, 약 4GB를 내려받습니다. 서버 주소는 미리 설정됩니다.\n" +
                   "설치 위치: " + _command.Options.InstallRoot,
            AutoSize = true,
            MaximumSize = new(520, 0),
            Margin = new(0, 6, 0, 6),
        });
        panel.Controls.Add(_desktop);
        panel.Controls.Add(_bar);
        panel.Controls.Add(_status);

        var buttons = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill,
            FlowDirection = WinForms.FlowDirection.RightToLeft,
        };
        // Right-to-left flow puts the first-added _secondary at the right edge and _primary to its
        // left.
        buttons.Controls.Add(_secondary);
        buttons.Controls.Add(_primary);
        panel.Controls.Add(buttons);

        Controls.Add(panel);

        AcceptButton = _primary;
        // With no desktop directory configured, the checkbox is shown unchecked and disabled.
        _desktop.Enabled = _command.Options.DesktopDirectory is not null;
        _desktop.Checked = _command.Options.DesktopDirectory is not null;
        _status.Text = "[설치] 를 누르면 시작합니다.";

        // Awaiting OnPrimaryAsync in the handler means the UI updates after the install resume on
        // the UI thread.
        _primary.Click += async (_, _) => await OnPrimaryAsync();
        _secondary.Click += (_, _) => OnSecondary();

        // 설치 중에는 창을 닫지 않고 취소를 요청한다.
        FormClosing += (_, e) =>
        {
            // Outside an install the close proceeds; during one it is cancelled and turned into a
            // cancel request, so the window stays open until the install task ends.
            if (!_busy) return;
            e.Cancel = true;
            OnSecondary();
        };
    }

    private async Task OnPrimaryAsync()
    {
        // After a successful install the same button opens the launcher instead of installing
        // again.
        if (_result is not null)
        {
            OpenLauncher();
            return;
        }

        _busy = true;
        _primary.Enabled = false;
        _desktop.Enabled = false;
        _secondary.Text = "취소";

        // An unchecked box clears DesktopDirectory on the shared options; the checkbox is never
        // re-enabled, so the choice also holds for any retry.
        if (!_desktop.Checked)
            _command.Options.DesktopDirectory = null;

        _cts = new CancellationTokenSource();
        // A Progress created on the UI thread posts its callbacks back to that thread, so the
        // label and bar can be set directly; a fraction of 0.4567 becomes bar value 456, and
        // out-of-range fractions clamp to 0..1000.
        var progress = new Progress<InstallProgress>(p =>
        {
            _status.Text = p.Message;
            _bar.Value = (int)Math.Clamp(p.Fraction * 1000, 0, 1000);
        });

        try
        {
            var engine = new InstallEngine(_command.Options, progress);
            // Task.Run keeps the engine's synchronous portions off the UI thread, and the token
            // lets OnSecondary request cancellation.
            _result = await Task.Run(() => engine.InstallAsync(_cts.Token));
            _log.Write("설치 완료: " + _result.InstallRoot);
            ExitCode = (int)ExitCodes.Success;
            _bar.Value = 1000;
            _status.Text = "설치가 끝났습니다. 런처에서 본인 아이디와 비밀번호로 로그인하세요."
                           + (_result.Notes.Count > 0 ? "\n" + string.Join("\n", _result.Notes) : "");
            // On success the primary button stays enabled as the launcher opener, and the
            // secondary button closes the window.
            _primary.Text = "게임 런처 열기";
            _primary.Enabled = true;
            _secondary.Text = "닫기";
        }
        catch (OperationCanceledException)
        {
            _log.Write("사용자가 설치를 취소했습니다.");
            ExitCode = (int)ExitCodes.Cancelled;
            _status.Text = "설치를 취소했고, 내려받던 파일은 정리했습니다.";
            _primary.Text = "다시 설치";
            _primary.Enabled = true;
            _secondary.Text = "닫기";
        }
        catch (InstallerException ex)
        {
            _log.Write($"설치 실패(코드 {ex.ExitCode}): {ex.Message}");
            ExitCode = ex.ExitCode;
            _status.Text = "설치하지 못했습니다.";
            WinForms.MessageBox.Show(this, ex.Message, "Trickster(Cookie)",
                WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);

            _primary.Text = "다시 설치";
            // Retry stays disabled for OfflineMissing and DiskFull; every other installer error
            // allows another attempt.
            _primary.Enabled = ex.ExitCode != (int)ExitCodes.OfflineMissing
                               && ex.ExitCode != (int)ExitCodes.DiskFull;
            _secondary.Text = "닫기";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write("설치 실패: " + ex.Message);
            ExitCode = (int)ExitCodes.WriteFailure;
            _status.Text = "설치하지 못했습니다: " + ex.Message;
            _primary.Text = "다시 설치";
            _primary.Enabled = true;
            _secondary.Text = "닫기";
        }
        finally
        {
            // The run state is reset whatever the outcome, so the secondary button closes the
            // window again and closing is no longer blocked.
            _busy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void OnSecondary()
    {
        if (_busy)
        {
            _status.Text = "취소하는 중...";
            // Cancel only signals the token; the outcome is handled in OnPrimaryAsync when the
            // awaited install ends.
            _cts?.Cancel();
            return;
        }

        Close();
    }

    private void OpenLauncher()
    {
        // There is nothing to open unless an install has succeeded.
        if (_result is null)
            return;

        // Starts the launcher through the shell, with the quoted descriptor path as its single
        // argument and the launcher's folder as working directory, then closes the window.
        Process.Start(new ProcessStartInfo
        {
            FileName = _result.LauncherExecutable,
            UseShellExecute = true,
            Arguments = "\"" + _result.DescriptorPath + "\"",
            WorkingDirectory = Path.GetDirectoryName(_result.LauncherExecutable),
        });
        Close();
    }
}
