using System.Net;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Torritia;

/// <summary>
/// Pure text helpers: no UI types, no I/O.
/// </summary>
public static class Strings
{
    static readonly JsonSerializerOptions Js =
        new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default };

    public static string JsString(string s) => JsonSerializer.Serialize(s, Js);

    /// <summary>Given text, HTML-encoded so it prints as text, never as markup.</summary>
    public static string Html(string s) => WebUtility.HtmlEncode(s);

    /// <summary>The uninstall message; <paramref name="other"/> names the server joined
    /// with a command here, when there is one, which then stays as it is.</summary>
    public static string UninstallText(string? other) => other == null
        ? Lang.T("You're signed out here, this PC is removed from your Servers, and the worker, its code and VC Computer are taken off it, then Torritia itself. Your files, Claude sessions and Claude Code stay.")
        : Lang.T("You're signed out here, and Torritia is taken off this PC. The server joined with a command here ({0}) stays as it is, with its worker and VC Computer. Your files, Claude sessions and Claude Code stay.", other);

    public static string Capital(string s) => s.Length == 0 ? s
        : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Why an add-a-server link didn't come in, said plainly. 403 is the admin
    /// policy's own answer; any other failure carries its reason.</summary>
    public static string NotServerWhy(int status, string reason) => status == 403
        ? Lang.T("Your account can't add servers of its own yet: ask your admin to turn on Their own servers, then turn this on.")
        : Lang.T("It couldn't connect: {0}. Turn this on to try again.", reason.TrimEnd('.', ' ', '。'));

    /// <summary>The one tools row for what this PC is missing: Claude Code first, then Git.
    /// Null when neither is missing.</summary>
    public static ToolRow? MissingTool(bool claude, bool git)
        => claude
            ? new ToolRow("Claude Code", Lang.T("Not installed here: sessions on this PC run it."), "installClaude", Lang.T("Install…"))
            : (git ? new ToolRow("Git for Windows", Lang.T("Not installed here: Claude Code needs it."), "getGit", Lang.T("Get it…")) : null);

    public static string ServerWithoutClaudeTitle => Lang.T("This PC is one of your servers");
    public static string ServerWithoutClaudeText => Lang.T("Its sessions run Claude Code for Windows, which isn't installed here yet. Its own installer (from claude.ai) runs in a window you can watch; then sign in to Claude there.");

    /// <summary>The one sentence a failure shows: the inner exception's when there is one
    /// (an HTTP failure's own reason), de-spaced and cut.</summary>
    public static string Short(Exception e, int max = 300)
    {
        var text = (e is AggregateException { InnerException: { } inner } ? inner : e).Message;
        text = string.Join(" ", text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= max ? text : text[..max] + "…";
    }
}
