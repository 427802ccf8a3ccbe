using System.Text.RegularExpressions;

namespace Branebex.Agent.Core;

/// <summary>
/// Masks the secrets this agent handles (stream passwords, tokens, the pairing poll secret) so that
/// a text can be logged; everything else stays as it is.
/// </summary>
public static class SecretRedactor
{
    private const string Mask = "***";

    // The password in a URI's user-info: rtsp://user:password@host/...
    private static readonly Regex UriPassword = new(@"(?<=://[^/\s:@]*:)[^/\s@]+(?=@)", RegexOptions.Compiled);

    // The value after "Bearer", and after a name holding password, secret or token: name=value,
    // name: value, "name":"value".
    private static readonly Regex NamedSecret = new(
        @"(?<=\bBearer\s+|(?:password|secret|token)[\w-]*""?\s*[:=]\s*""?)[^\s""',;&]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string Redact(string text) => NamedSecret.Replace(UriPassword.Replace(text, Mask), Mask);
}
