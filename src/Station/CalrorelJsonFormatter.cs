using System.Globalization;
using System.Text;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Parsing;

namespace TalroTix.Station;

/// <summary>
/// One self-contained JSON *object* per log line (strict NDJSON), so every log file can be
/// ingested as-is by Alloy/Loki, Vector, Promtail, or Filebeat without a parsing stage.
///
/// Each record carries, in this order:
///   timestamp / level / logger / node / message / exception / context
/// where `logger`, `node` and `exception` appear *only when that value is present on that record*.
///
/// Escaping is done by hand rather than via JsonSerializer so this stays in the same concat-style
/// idiom as the rest of the logger, and so the shape is fully under our control.
/// </summary>
public sealed class CalrorelJsonFormatter : ITextFormatter
{
    /// <summary>
    /// Installation-wide node name written as the `node` field of every record. Null or empty leaves
    /// every record without a `node` field altogether, which is why it is nullable rather than defaulted.
    /// </summary>
    public static string? Node;

    // One buffer per thread avoids a fresh StringBuilder per log line.
    [ThreadStatic] private static StringBuilder? _builder;

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // A null event or writer writes nothing, not even the newline.
        if (logEvent == null || output == null) return;

        // The builder is shared by everything formatted on this thread. Formatting another record
        // on the same thread while this one is being built would clear it.
        var sb = _builder ?? (_builder = new StringBuilder(256));
        sb.Clear();
        sb.Append('{');

        sb.Append("\"timestamp\":\"");
        // Always written as UTC with the round-trip "O" format, whatever offset the event carried.
        sb.Append(logEvent.Timestamp.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        sb.Append('"');

        sb.Append(",\"level\":\"");
        sb.Append(ShortLevel(logEvent.Level));
        sb.Append('"');

        // The logger field appears only for a non-null scalar SourceContext.
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceProp) && sourceProp is ScalarValue { Value: not null } sourceScalar)
        {
            sb.Append(",\"logger\":\"");
            AppendEscaped(sb, sourceScalar.Value.ToString()!);
            sb.Append('"');
        }

        // An unset `Node` omits the field entirely rather than writing a constant `"node":""`.
        var node = Node;
        if (!string.IsNullOrEmpty(node))
        {
            sb.Append(",\"node\":\"");
            AppendEscaped(sb, node);
            sb.Append('"');
        }

        sb.Append(",\"message\":\"");
        AppendMessage(sb, logEvent);
        sb.Append('"');

        if (logEvent.Exception != null)
        {
            sb.Append(",\"exception\":\"");
            AppendEscaped(sb, logEvent.Exception.ToString());
            sb.Append('"');
        }

        // SourceContext is promoted to the dedicated `logger` key above and `node` has its own key, so
        // neither is repeated here; properties already rendered into the message are skipped as well.
        sb.Append(",\"context\":{");
        bool first = true;
        foreach (var kvp in logEvent.Properties)
        {
            var key = kvp.Key;
            if (string.Equals(key, "SourceContext", StringComparison.Ordinal)) continue;
            if (string.Equals(key, "node", StringComparison.Ordinal)) continue;
            // Properties named in the template are already rendered inside message, so context
            // carries only the extra ones.
            if (TemplateHasProperty(logEvent.MessageTemplate, key)) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"');
            // Example: "RouteName" is written as "routeName".
            AppendEscaped(sb, CamelCase(key));
            sb.Append("\":");
            AppendValue(sb, kvp.Value);
        }
        sb.Append('}');

        sb.Append('}');

        output.Write(sb.ToString());
        // The newline is written as a bare '\n' rather than via WriteLine, so lines end in LF on
        // Windows as well.
        output.Write('\n');
    }

    /// <summary>
    /// Verbose, Information and Warning get the short names Trace, Info and Warn; any value outside
    /// the enum falls back to its ToString.
    /// </summary>
    private static string ShortLevel(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => "Trace",
        LogEventLevel.Debug => nameof(LogEventLevel.Debug),
        LogEventLevel.Information => "Info",
        LogEventLevel.Warning => "Warn",
        LogEventLevel.Error => nameof(LogEventLevel.Error),
        LogEventLevel.Fatal => nameof(LogEventLevel.Fatal),
        _ => level.ToString()
    };

    private static bool TemplateHasProperty(MessageTemplate template, string name)
    {
        foreach (var token in template.Tokens)
        {
            if (token is PropertyToken p && string.Equals(p.PropertyName, name, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>Lower-cases the first character of a property name for use as a JSON field name.</summary>
    private static string CamelCase(string name)
    {
        if (string.IsNullOrEmpty(name) || char.IsLower(name[0])) return name;
        if (name.Length == 1) return name.ToLowerInvariant();
        return char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>Renders the message template into a safe JSON string body.</summary>
    private static void AppendMessage(StringBuilder sb, LogEvent logEvent)
    {
        foreach (var token in logEvent.MessageTemplate.Tokens)
        {
            if (token is TextToken text)
            {
                AppendEscaped(sb, text.Text);
            }
            else if (token is PropertyToken prop)
            {
                if (!logEvent.Properties.TryGetValue(prop.PropertyName, out var value))
                {
                    // A placeholder with no matching property is written as its template text, for
                    // example "{Missing}".
                    AppendEscaped(sb, prop.ToString());
                    continue;
                }

                if (prop.Format != null)
                {
                    // Formatted placeholders (`{Count:000}`) - let Serilog render them properly.
                    using var formatWriter = new StringWriter();
                    prop.Render(logEvent.Properties, formatWriter, CultureInfo.InvariantCulture);
                    AppendEscaped(sb, formatWriter.ToString());
                    continue;
                }

                if (value is ScalarValue sv)
                {
                    // Strings are inserted unquoted, and a null scalar contributes nothing to the
                    // message rather than "null".
                    if (sv.Value != null)
                        AppendEscaped(sb, ScalarToString(sv.Value));
                }
                else
                {
                    // Any other structured value: fall back to its rendered representation.
                    using var scalarWriter = new StringWriter();
                    value.Render(scalarWriter, null, CultureInfo.InvariantCulture);
                    AppendEscaped(sb, scalarWriter.ToString());
                }
            }
        }
    }

    private static string ScalarToString(object value)
    {
        if (value is string s) return s;
        // Invariant culture keeps the output machine-independent, for example 1.5 rather than 1,5.
        if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
        return value.ToString() ?? string.Empty;
    }

    private static void AppendValue(StringBuilder sb, LogEventPropertyValue value)
    {
        switch (value)
        {
            case ScalarValue sv: AppendScalar(sb, sv.Value); break;
            case SequenceValue seq:
                sb.Append('[');
                for (int i = 0; i < seq.Elements.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    AppendValue(sb, seq.Elements[i]);
                }
                sb.Append(']');
                break;
            case StructureValue str:
                sb.Append('{');
                for (int i = 0; i < str.Properties.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('"');
                    AppendEscaped(sb, CamelCase(str.Properties[i].Name));
                    sb.Append("\":");
                    AppendValue(sb, str.Properties[i].Value);
                }
                sb.Append('}');
                break;
            case DictionaryValue dict:
                sb.Append('{');
                {
                    bool first = true;
                    foreach (var kvp in dict.Elements)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append('"');
                        // Dictionary keys are written as strings; a null key becomes "".
                        AppendEscaped(sb, kvp.Key.Value?.ToString() ?? string.Empty);
                        sb.Append("\":");
                        AppendValue(sb, kvp.Value);
                    }
                }
                sb.Append('}');
                break;
            // Any other value type is written as JSON null so the object stays well-formed.
            default: sb.Append("null"); break;
        }
    }

    private static void AppendScalar(StringBuilder sb, object? v)
    {
        switch (v)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            default:
                // Integer types go out as bare JSON numbers; char, Guid and other types fall
                // through to a quoted string.
                if (v is byte or sbyte or short or ushort or int or uint or long or ulong)
                    sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                else if (v is float f && float.IsFinite(f))
                    sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
                else if (v is double d && double.IsFinite(d))
                    sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                else if (v is decimal m)
                    sb.Append(m.ToString(CultureInfo.InvariantCulture));
                else
                {
                    sb.Append('"');
                    AppendEscaped(sb, v.ToString()!);
                    sb.Append('"');
                }
                break;
        }
    }

    private static void AppendEscaped(StringBuilder sb, string? s)
    {
        if (string.IsNullOrEmpty(s)) return;

        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
    }
}
