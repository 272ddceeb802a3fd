using System.Text.Json;

namespace TalneTix.Installer;

/// <summary>제품 고유 값: 서버 이름과 주소, 런처에 넘기는 서버 설명 파일.</summary>
public static class Product
{
    public const string ServerName = "Trickster(Cookie)";

    /// <summary>게임 서버 주소. 환경 변수 TALNETIX_SERVER_ADDRESS 로 바꿀 수 있다.</summary>
    public static string ServerAddress =>
        Environment.GetEnvironmentVariable("TALNETIX_SERVER_ADDRESS") is { Length: > 0 } address ? address : "play.talnetix.com:20000";

    /// <summary>.tposeidon-server 파일 내용.</summary>
    public static byte[] DescriptorBytes =>
        TextHelpers.Utf8NoBom.GetBytes(JsonSerializer.Serialize(new { name = ServerName, address = ServerAddress }, TextHelpers.Json));
}
