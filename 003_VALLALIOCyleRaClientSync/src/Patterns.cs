using System.Text.RegularExpressions;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// 全局编译期正则集合（.NET Source Generator 模式）。
/// </summary>
internal static partial class Patterns
{
    /// <summary>Authorization Bearer 头脱敏用正则。</summary>
    [GeneratedRegex(
        @"(?i)(authorization\s*[:=]\s*bearer\s+)\S+",
        RegexOptions.CultureInvariant
    )]
    public static partial Regex AuthorizationBearerHeader();

    /// <summary>
    /// sing-box 导出 token（URL 中含 <c>/singbox/p/{token}</c> 形式）
    /// </summary>
    [GeneratedRegex(
        @"(?i)(/singbox/p/)[a-z0-9]+",
        RegexOptions.CultureInvariant
    )]
    public static partial Regex SingBoxTokenInUrl();

    /// <summary>
    /// 通用 UUID 正则
    /// </summary>
    [GeneratedRegex(
        @"(?i)\b[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\b",
        RegexOptions.CultureInvariant
    )]
    public static partial Regex Uuid();

    /// <summary>
    /// 账号/口令凭据脱敏用正则。
    /// </summary>
    [GeneratedRegex(
        @"(?i)\b(username|password)\s+\""[^\""]*\""\s+\""[^\""]*\""",
        RegexOptions.CultureInvariant
    )]
    public static partial Regex CredentialsInCommand();

    /// <summary>
    /// <c>{0}</c> 形式占位符
    /// </summary>
    [GeneratedRegex(@"\{\d+[^}]*\}", RegexOptions.CultureInvariant)]
    public static partial Regex PlaceholderToken();

    /// <summary>
    /// 校验 SHA256 hash（64 个小写 hex）
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)]
    public static partial Regex HexSha256();

    /// <summary>
    /// 点分名称校验（字母开头，仅含字母、数字与点）
    /// </summary>
    [GeneratedRegex(
        @"^[A-Za-z][A-Za-z0-9.]{0,79}$",
        RegexOptions.CultureInvariant
    )]
    public static partial Regex VersionString();
}
