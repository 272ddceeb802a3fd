namespace TalneTix.Installer;

/// <summary>진행 상황: 안내 문구와 0~1 사이의 진행률.</summary>
public sealed class InstallProgress
{
    public InstallProgress(string message, double fraction)
    {
        Message = message;
        Fraction = fraction;
    }

    public string Message { get; }
    public double Fraction { get; }
}
