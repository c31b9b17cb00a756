/*
 * Finds, reads, removes and inserts the DISABLE true/false directive line in LOT source, ignoring
 * any directive inside comments. MaskComments turns comment text into spaces without changing
 * length or line breaks, so each regex runs on the masked copy and its match positions still apply
 * to the original. IsDisabled takes the last directive's value. Strip and SetDisabled rebuild the
 * text through ReplaceOutsideComments, and SetDisabled places any new directive after the first
 * line.
 */
using System.Text.RegularExpressions;

namespace TalroTix.LOT;

/// <summary>
/// Scans LOT source for the paused-action directive line:
/// <c>DISABLE true</c> = paused, <c>DISABLE false</c> = active.
/// </summary>
public static class LotDisableDirective
{
  static internal string MaskComments(string code)
  {
    // Input that contains no comment opener is returned unchanged.
    if (string.IsNullOrEmpty(code) || (code.IndexOf("/*", StringComparison.Ordinal) < 0 && code.IndexOf("//", StringComparison.Ordinal) < 0))
    {
      return code;
    }

    var masked = code.ToCharArray();
    bool inString = false, inBlockComment = false, inLineComment = false;

    for (int i = 0; i < masked.Length; i++)
    {
      char current = code[i], next = (i + 1) < code.Length ? code[i + 1] : '\0';

      // Inside a block comment, every character except CR and LF becomes a space, so line-anchored
      // patterns still see the same lines.
      if (inBlockComment)
      {
        if (current == '*' && next == '/')
        {
          masked[i] = masked[i + 1] = ' ';
          i++;
          inBlockComment = false;
        }
        else if (current != '\n' && current != '\r')
        {
          masked[i] = ' ';
        }

        continue;
      }

      if (inLineComment)
      {
        if (current == '\n' || current == '\r')
        {
          inLineComment = false;
        }
        else
        {
          masked[i] = ' ';
        }

        continue;
      }

      // A newline closes any open string, so an unterminated quote can't hide comments on later
      // lines.
      if (current == '\n')
      {
        inString = false;
        continue;
      }

      // A quote after a backslash counts as escaped and does not toggle string state; comment
      // markers inside strings are left as they are.
      if (current == '"' && (i == 0 || code[i - 1] != '\\'))
      {
        inString = !inString;
        continue;
      }

      if (inString)
      {
        continue;
      }

      if (current == '/' && next == '*')
      {
        masked[i] = masked[i + 1] = ' ';
        i++;
        inBlockComment = true;
      }
      else if (current == '/' && next == '/')
      {
        masked[i] = masked[i + 1] = ' ';
        i++;
        inLineComment = true;
      }
    }

    return new string(masked);
  }

  /// <summary>
  /// Matches a whole directive line. The \r? lets CRLF text match, because $ in multiline mode
  /// stops only before \n, and the value group holds TRUE or FALSE in any letter case.
  /// </summary>
  private static readonly Regex Line = new(@"^(?<indent>[ \t]*)DISABLE[ \t]+(?<value>TRUE|FALSE)[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

  /// <summary>
  /// Matches the same directive but also consumes its line break, so removing it leaves no blank
  /// line behind.
  /// </summary>
  private static readonly Regex LineWithEol = new(@"^[ \t]*DISABLE[ \t]+(?:TRUE|FALSE)[ \t]*(?:\r?\n|\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

  public static string DisabledActionMessage(string actionName) => $"Action '{actionName}' is disabled. Enable it with -enableAction {actionName}.";

  public static bool HasDirective(string code) => !string.IsNullOrEmpty(code) && Line.IsMatch(MaskComments(code));

  /// <summary>True when the last occurrence of DISABLE has <c>true</c>. False otherwise.</summary>
  public static bool IsDisabled(string code)
  {
    if (string.IsNullOrEmpty(code))
    {
      return false;
    }

    bool disabled = false;
    foreach (Match match in Line.Matches(MaskComments(code)))
    {
      // Each later match overwrites the earlier one, so DISABLE true followed by DISABLE false
      // gives false.
      disabled = match.Groups["value"].Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
    }

    return disabled;
  }

  /// <summary>Removes every DISABLE directive line outside comments from the code.</summary>
  public static string Strip(string code)
  {
    if (string.IsNullOrEmpty(code) || code.IndexOf("DISABLE", StringComparison.OrdinalIgnoreCase) < 0)
    {
      return code;
    }

    // A match can end with the line's \r, which is put back, so a CRLF directive line becomes an
    // empty line.
    return ReplaceOutsideComments(code, Line, m => m.Value.EndsWith("\r") ? "\r" : "");
  }

  /// <summary>
  /// Returns the code with its DISABLE directive set appropriately.
  /// </summary>
  public static string SetDisabled(string code, bool disabled)
  {
    if (code == null)
    {
      code = "";
    }

    // Remove any existing/active directive.
    string stripped = ReplaceOutsideComments(code, LineWithEol, _ => "");

    if (!disabled)
    {
      return stripped.TrimEnd();
    }

    int newline = stripped.IndexOf('\n');
    if (newline < 0)
    {
      // Single-line code: add the directive after line 1.
      return stripped.TrimEnd() + "\n    DISABLE true";
    }

    // Insert after line 1, using the indentation of line 2 (or none).
    string rest = stripped.Substring(newline + 1);
    // For example, "action A\n  Publish()" becomes "action A\n  DISABLE true\n  Publish()",
    // reusing the two-space indent and the first line's LF or CRLF ending.
    string indent = Regex.Match(rest, @"^[ \t]+").Value;
    string eol = newline > 0 && stripped[newline - 1] == '\r' ? "\r\n" : "\n";
    return (stripped.Substring(0, newline + 1) + indent + "DISABLE true" + eol + rest).TrimEnd();
  }

  private static string ReplaceOutsideComments(string code, Regex regex, Func<Match, string> replacement)
  {
    // Matching runs on the masked copy while text is copied from the original; both have the same
    // length, so the match offsets line up.
    string masked = MaskComments(code);
    var sb = new System.Text.StringBuilder(code.Length);
    int copiedTo = 0;
    foreach (Match match in regex.Matches(masked))
    {
      sb.Append(code, copiedTo, match.Index - copiedTo);
      sb.Append(replacement(match));
      copiedTo = match.Index + match.Length;
    }
    sb.Append(code, copiedTo, code.Length - copiedTo);
    return sb.ToString();
  }
}
