using System.Globalization;
using TalneTix.Installer;

namespace TalneTix.Setup;

/// <summary>
/// 진행 보고를 호출한 바로 그 자리에서 기록한다(동기). 비동기 보고는 기록 순서가 바뀐다.
/// 같은 퍼센트는 한 번만 남긴다.
/// </summary>
internal sealed class SyncProgress : IProgress<InstallProgress>
{
    private readonly Action<InstallProgress> _handler;
    /// <summary>
    /// Holds the last reported percent as text; it starts empty, so the first report always passes.
    /// </summary>
    private string _last;

    public SyncProgress(Action<InstallProgress> handler)
    {
        _handler = handler;
        _last = "";
    }

    public void Report(InstallProgress value)
    {
        // 바이트까지 보고하면 쓰기마다 줄이 생겨 로그가 커진다. 퍼센트 단위로만 남긴다.
        var key = ((int)(value.Fraction * 100)).ToString(CultureInfo.InvariantCulture);
        // Truncation groups fractions by whole percent: 0.451 and 0.459 both give key 45, so the
        // second is dropped, while 0.465 gives 46 and is passed on.
        if (key == _last) return;
        _last = key;
        // The handler runs on the caller's thread before Report returns, which keeps log lines in
        // call order.
        _handler(value);
    }
}
