using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.LOT;

/// <summary>
/// The per-action disable directive — <c>DISABLE TRUE</c> / <c>DISABLE FALSE</c>.
///
/// This module deliberately knows nothing about persistence: it is a pure function
/// from source text to enablement. Directives inside comments are ignored.
/// </summary>
public static class LotDisableDirective
{
  private static readonly Regex Line = new(
    "^(?<indent>[ \\t]*)DISABLE[ \\t]+(?<value>TRUE|FALSE)[ \\t]*\\r?$",
    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

  /// <summary>Whole line INCLUDING its line break — so stripping leaves no stray blank line.</summary>
  private static readonly Regex LineWithEol = new(
    "^[ \\t]*DISABLE[ \\t]+(?:TRUE|FALSE)[ \\t]*(?:\\r?\\n|\\r?$)",
    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

  /// <summary>
  /// Same text with every comment spaced out, so a directive inside a comment is
  /// not matched. Line breaks and string literals are kept as they are.
  /// </summary>
  internal static string MaskComments(string code)
  {
    if (String.IsNullOrEmpty(code) || (code.IndexOf("/*", StringComparison.Ordinal) < 0
      && code.IndexOf("//", StringComparison.Ordinal) < 0))
      return code;

    var masked = code.ToCharArray();
    bool inString = false;
    bool inBlock = false;
    bool inLine = false;

    for (int i = 0; i < masked.Length; i++)
    {
      char c = code[i];
      char next = i + 1 < code.Length ? code[i + 1] : '\0';

      if (inBlock)
      {
        if (c == '*' && next == '/')
        {
          masked[i] = ' ';
          masked[i + 1] = ' ';
          i++;
          inBlock = false;
        }
        else if (c is not ('\n' or '\r'))
        {
          masked[i] = ' ';
        }
        continue;
      }

      if (inLine)
      {
        if (c is '\n' or '\r')
        {
          inLine = false;
        }
        else
        {
          masked[i] = ' ';
        }
        continue;
      }

      // Track string literals so a // or /* inside "..." is not taken as a comment.
      if (c == '\n')
      {
        inString = false;
        continue;
      }
      if (c == '"' && (i == 0 || code[i - 1] != '\\'))
      {
        inString = !inString;
        continue;
      }
      if (inString)
      {
        continue;
      }
      if (c == '/' && next == '*')
      {
        masked[i] = ' ';
        masked[i + 1] = ' ';
        i++;
        inBlock = true;
      }
      else if (c == '/' && next == '/')
      {
        masked[i] = ' ';
        masked[i + 1] = ' ';
        i++;
        inLine = true;
      }
    }

    return new string(masked);
  }

  /// <summary>
  /// The human-readable refusal for a disabled action.
  /// </summary>
  public static string DisabledActionMessage(string actionName) =>
    $"Action '{actionName}' is disabled. Enable it with -enableAction {actionName}.";

  /// <summary>
  /// Is an explicit DISABLE directive present outside comments.
  /// </summary>
  public static bool HasDirective(string code) =>
    !String.IsNullOrEmpty(code) && Line.IsMatch(MaskComments(code));

  /// <summary>
  /// The action's disable state implied by its source text: the last DISABLE
  /// directive outside comments decides, matched case-insensitively.
  ///
  /// With no directive the action is NOT disabled.
  /// </summary>
  public static bool IsDisabled(string code)
  {
    if (String.IsNullOrEmpty(code))
      return false;

    bool disabled = false;
    foreach (Match match in Line.Matches(MaskComments(code)))
      disabled = match.Groups["value"].Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);

    return disabled;
  }

  /// <summary>
  /// Blank every directive outside comments, keeping the line break so line
  /// numbers stay the same.
  /// </summary>
  public static string Strip(string code)
  {
    if (String.IsNullOrEmpty(code) || code.IndexOf("DISABLE", StringComparison.OrdinalIgnoreCase) < 0)
      return code;

    return ReplaceOutsideComments(code, Line, m => m.Value.EndsWith("\r", StringComparison.Ordinal) ? "\r" : "");
  }

  /// <summary>
  /// Remove every directive line outside comments; when <paramref name="disabled"/>
  /// is true, insert <c>DISABLE true</c> after the first line, using the indentation
  /// of the line that follows it.
  /// </summary>
  public static string SetDisabled(string code, bool disabled)
  {
    code ??= "";

    string stripped = ReplaceOutsideComments(
      code,
      LineWithEol,
      _ => "");

    if (!disabled)
      return stripped.TrimEnd();

    int firstEol = stripped.IndexOf('\n');
    if (firstEol < 0)
      return stripped.TrimEnd() + "\n    DISABLE true";

    string rest = stripped[(firstEol + 1)..];
    string indent = Regex.Match(rest, @"^[ \t]+").Value;
    string eol = firstEol > 0 && stripped[firstEol - 1] == '\r' ? "\r\n" : "\n";

    return (stripped[..(firstEol + 1)] + indent + "DISABLE true" + eol + rest).TrimEnd();
  }

  private static string ReplaceOutsideComments(string code, Regex regex, Func<Match, string> replacement)
  {
    string masked = MaskComments(code);
    var result = new StringBuilder(code.Length);
    int cursor = 0;

    foreach (Match match in regex.Matches(masked))
    {
      result.Append(code, cursor, match.Index - cursor);
      result.Append(replacement(match));
      cursor = match.Index + match.Length;
    }

    result.Append(code, cursor, code.Length - cursor);
    return result.ToString();
  }
}
