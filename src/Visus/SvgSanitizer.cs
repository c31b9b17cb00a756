/*
 * Rebuilds SVG markup into a filtered copy that keeps only allow-listed elements and attributes,
 * and adds a short note to a caller-supplied collection for each item it drops. Sanitize first
 * unwinds JSON-style escapes. It then walks the string with a hand-written scanner, giving text
 * runs, comments, CDATA, declarations, end tags and start tags each their own branch. A stack of
 * open elements records each element's lowercase source name, its output name and whether it was
 * written. Start tags go through ReadStartTag, which hands its attributes to AppendAttributes for
 * decoding, scheme and URL checks and re-encoding, while text inside a style element goes through
 * SanitizeCss. All working state is local to one call, and the regexes and frozen tables are only
 * read.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Visus
{
    public static class SvgSanitizer
    {
        /// <summary>
        /// visus.set_panel content rides in a JSON string value, so producers often
        /// escape the quotes ( xmlns=\" ) or whole newlines ( \n ).
        /// The sequences are only unwound when the markup holds no literal form of
        /// them: a literal+escaped mix ( aria-label=\"Room\" ) still goes through the
        /// tag parser, where those \" are simply quote characters.
        /// </summary>
        private static string UnwindHubEscapes(string raw)
        {
            // Each unwind happens only when no literal form exists. For example, <rect
            // width=\"4\"/> holds \" and no literal xmlns=", so it becomes <rect width="4"/>.
            string s = raw.Trim();
            if (s.Contains("\\\"", StringComparison.Ordinal) &&
                !HubEscapedXmlns.IsMatch(s))
            {
                s = s.Replace("\\\"", "\"", StringComparison.Ordinal);
            }
            // A real newline anywhere means \n is literal text, so the two characters stay; "a\nb"
            // written as backslash-n with no real newline becomes a real line break.
            if (s.Contains("\\n", StringComparison.Ordinal) && !s.Contains('\n'))
            {
                s = s.Replace("\\n", "\n", StringComparison.Ordinal);
            }
            if (s.Contains("\\r", StringComparison.Ordinal) && !s.Contains('\r'))
            {
                s = s.Replace("\\r", "\r", StringComparison.Ordinal);
            }
            return s;
        }

        /// <summary>
        /// Keys are the lowercase lookup forms and values the names written out, so
        /// "lineargradient" maps to "linearGradient".
        /// </summary>
        private static FrozenDictionary<string, string> ToCanonicalMap(params string[] names) =>
            names.ToFrozenDictionary(n => n.ToLowerInvariant(), n => n, StringComparer.Ordinal);

        // Element allow-list: canonical (proper-case) names for SVG renderers.
        // SMIL animation is kept but bounded by TargetsUnsafeAttribute below.
        private static readonly FrozenDictionary<string, string> Elements = ToCanonicalMap(
            "svg", "g", "defs", "symbol", "use", "title", "desc", "style",
            "rect", "circle", "ellipse", "line", "polyline", "polygon", "path",
            "text", "tspan", "textPath",
            "linearGradient", "radialGradient", "stop", "clipPath", "mask",
            "pattern", "marker", "filter",
            "feBlend", "feColorMatrix", "feComponentTransfer", "feComposite",
            "feConvolveMatrix", "feDiffuseLighting", "feDisplacementMap", "feDistantLight",
            "feDropShadow", "feFlood", "feFuncA", "feFuncB", "feFuncG", "feFuncR",
            "feGaussianBlur", "feMerge", "feMergeNode", "feMorphology", "feOffset",
            "fePointLight", "feSpecularLighting", "feSpotLight", "feTile", "feTurbulence",
            "animate", "animateTransform", "animateMotion", "mpath", "set");

        // SMIL animation: kept, but refused when the animation drives a link or an
        // event handler attribute.
        private static readonly FrozenSet<string> AnimationElements = new[]
        {
            "animate", "animatetransform", "animatemotion", "set"
        }.ToFrozenSet();

        /// <summary>
        /// Attribute allow-list in the same lowercase-to-canonical shape, so "VIEWBOX" is written
        /// as "viewBox". The data- and aria- prefixes are allowed separately in AppendAttributes.
        /// </summary>
        private static readonly FrozenDictionary<string, string> Attributes = ToCanonicalMap(
            "id", "class", "style", "lang", "xml:space", "role", "tabindex",
            "xmlns", "xmlns:xlink", "version", "baseProfile",
            "href", "xlink:href", "x", "y", "x1", "y1", "x2", "y2",
            "cx", "cy", "r", "rx", "ry", "fx", "fy", "fr", "width", "height",
            "d", "points", "pathLength", "viewBox", "preserveAspectRatio",
            "transform", "transform-origin",
            "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-opacity",
            "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray",
            "stroke-dashoffset", "opacity", "color", "display", "visibility", "overflow",
            "clip-path", "clip-rule", "mask", "filter", "vector-effect",
            "shape-rendering", "text-rendering", "image-rendering", "color-interpolation",
            "color-interpolation-filters", "paint-order", "mix-blend-mode", "isolation",
            "pointer-events", "cursor", "marker-start", "marker-mid", "marker-end",
            "font-family", "font-size", "font-weight", "font-style", "font-variant",
            "font-stretch", "text-anchor", "dominant-baseline", "alignment-baseline",
            "baseline-shift", "letter-spacing", "word-spacing", "text-decoration",
            "writing-mode", "direction", "dx", "dy", "rotate", "textLength", "lengthAdjust",
            "startOffset", "method", "spacing", "side", "offset",
            "stop-color", "stop-opacity",
            "gradientUnits", "gradientTransform", "spreadMethod", "patternUnits",
            "patternContentUnits", "patternTransform", "clipPathUnits", "maskUnits",
            "maskContentUnits", "markerWidth", "markerHeight", "markerUnits", "refX",
            "refY", "orient",
            "filterUnits", "primitiveUnits", "in", "in2", "result", "mode", "operator",
            "k1", "k2", "k3", "k4", "stdDeviation", "edgeMode", "type", "values",
            "tableValues", "slope", "intercept", "amplitude", "exponent",
            "flood-color", "flood-opacity", "lighting-color", "surfaceScale",
            "diffuseConstant", "specularConstant", "specularExponent", "kernelMatrix",
            "kernelUnitLength", "order", "divisor", "bias", "targetX", "targetY",
            "preserveAlpha", "radius", "scale", "xChannelSelector", "yChannelSelector",
            "baseFrequency", "numOctaves", "seed", "stitchTiles", "azimuth", "elevation",
            "pointsAtX", "pointsAtY", "pointsAtZ", "limitingConeAngle", "z",
            "attributeName", "attributeType", "from", "to", "by", "dur", "begin", "end",
            "min", "max", "restart", "repeatCount", "repeatDur", "calcMode", "keyTimes",
            "keySplines", "keyPoints", "additive", "accumulate",
            "path");

        /// <summary>
        /// None of these names are in Elements, so they are never written. Listing them keeps a tag
        /// such as &lt;br&gt; off the open stack, where it would wait for an end tag and drop
        /// everything after it.
        /// </summary>
        private static readonly FrozenSet<string> HtmlVoidElements =
            new[] { "area", "base", "br", "col", "embed", "hr", "img", "input", "keygen", "link",
                "meta", "param", "source", "track", "wbr" }.ToFrozenSet();

        private static readonly Regex CssImport = new(@"@import[^;]*;?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is an optional opening quote that the backreference requires again at the close;
        /// group 2 is the lazily matched target, so url('#g') gives "#g".
        /// </summary>
        private static readonly Regex CssUrl = new(@"url\s*\(\s*(['""]?)(.*?)\1\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Every match is rewritten to "invalid(" by SanitizeCss.
        /// </summary>
        private static readonly Regex CssExpression = new(@"expression\s*\(|-moz-binding|behavior\s*:",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A literal xmlns=" shows that the markup already uses real quotes, so any \" in it is
        /// taken as text rather than as an escape.
        /// </summary>
        private static readonly Regex HubEscapedXmlns = new(@"xmlns\s*=\s*""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Throws when removed is null and returns null or empty markup unchanged. Otherwise the
        /// result is rebuilt from scratch, and removed can get the same entry more than once.
        /// </summary>
        public static string Sanitize(string? markup, ICollection<string> removed)
        {
            ArgumentNullException.ThrowIfNull(removed);
            if (string.IsNullOrEmpty(markup))
            {
                return markup!;
            }

            string s = UnwindHubEscapes(markup);
            var sb = new StringBuilder(s.Length);
            // Open-element stack, innermost last; unwritten elements are pushed too, so their
            // content can be skipped.
            var open = new List<(string Source, string Output, bool Rendered)>();
            int i = 0;
            while (i < s.Length)
            {
                // Inside an unwritten element, all content is skipped, including allow-listed
                // children, until that element closes.
                bool dropping = open.Count > 0 && !open[^1].Rendered;
                if (s[i] != '<')
                {
                    int next = s.IndexOf('<', i);
                    if (next < 0)
                    {
                        next = s.Length;
                    }
                    if (!dropping)
                    {
                        // Text is treated as CSS only when the innermost open element is style;
                        // since dropping is false here, that style element was written.
                        AppendText(sb, s.AsSpan(i, next - i), open.Count > 0 && open[^1].Source == "style", removed);
                    }
                    i = next;
                    continue;
                }

                if (Starts(s, i, "<!--"))
                {
                    // Comments are removed entirely; an unterminated comment consumes the rest of
                    // the input.
                    i = SkipPast(s, i + 4, "-->");
                    continue;
                }
                if (Starts(s, i, "<![CDATA["))
                {
                    // Nine is the length of "<![CDATA["; an unterminated section runs to the end
                    // of the input.
                    int end = s.IndexOf("]]>", i + 9, StringComparison.Ordinal);
                    // CDATA content is taken without entity decoding but is still encoded on
                    // output. For example, "a<b" inside CDATA is written as "a&lt;b".
                    var raw = end < 0 ? s.AsSpan(i + 9) : s.AsSpan(i + 9, end - (i + 9));
                    if (!dropping)
                    {
                        AppendRawText(sb, raw.ToString(), open.Count > 0 && open[^1].Source == "style", removed);
                    }
                    // Three skips the "]]>" terminator.
                    i = end < 0 ? s.Length : end + 3;
                    continue;
                }
                // DOCTYPE and other <! forms, plus processing instructions, are skipped without
                // output.
                if (Starts(s, i, "<!") || Starts(s, i, "<?"))
                {
                    i = SkipDeclaration(s, i);
                    continue;
                }
                if (Starts(s, i, "</"))
                {
                    // Anything between the name and '>' is ignored. An empty name, as in "</ >",
                    // consumes the tag without closing anything.
                    var (name, after) = ReadName(s, i + 2);
                    i = SkipPast(s, after, ">");
                    if (name.Length > 0)
                    {
                        // Lowercased to match the Source names pushed by ReadStartTag.
                        CloseElement(sb, open, name.ToLowerInvariant());
                    }
                    continue;
                }

                // Start tag.
                if (i + 1 < s.Length && char.IsAsciiLetter(s[i + 1]))
                {
                    // ReadStartTag returns the index just past the tag head, whether or not it
                    // wrote anything.
                    i = ReadStartTag(s, i, sb, open, dropping, removed);
                    continue;
                }

                // A lone '<' is kept as escaped text.
                if (!dropping)
                {
                    sb.Append("&lt;");
                }
                i++;
            }

            // Closes written elements still open at the end, innermost first; "<svg><g>" gives
            // "<svg><g></g></svg>".
            for (int n = open.Count - 1; n >= 0; n--)
            {
                if (open[n].Rendered)
                {
                    sb.Append("</").Append(open[n].Output).Append('>');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses one start tag and, if the element is allow-listed, writes the
        /// sanitised copy. The end of the head is returned whether or not a tag was
        /// written, so unlisted markup is skipped rather than emitted as text.
        /// </summary>
        private static int ReadStartTag(string s, int start,
            StringBuilder sb, List<(string Source, string Output, bool Rendered)> open,
            bool inDropped, ICollection<string> removed)
        {
            // The element name is lowercased for the allow-list lookups, which are keyed in
            // lowercase.
            var (name, i) = ReadName(s, start + 1);
            string source = name.ToLowerInvariant();
            // Quoted is true whenever an '=' value was present, quoted or not. Bare attributes get
            // false and are written as the name alone.
            var attrs = new List<(string Name, string Value, bool Quoted)>();
            bool selfClosing = false;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '>')
                {
                    i++;
                    break;
                }
                // A '/' not followed by '>' is skipped as noise.
                if (c == '/')
                {
                    if (i + 1 < s.Length && s[i + 1] == '>')
                    {
                        selfClosing = true;
                        i += 2;
                        break;
                    }
                    i++;
                    continue;
                }
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                int nameStart = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '=' && s[i] != '>' && s[i] != '/')
                {
                    i++;
                }
                var attrName = s[nameStart..i];
                // An empty name only arises at a stray '='; it is stepped over so the loop always
                // advances.
                if (attrName.Length == 0)
                {
                    i++;
                    continue;
                }
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                {
                    i++;
                }
                // With no '=' after optional whitespace, the attribute is bare and the next token
                // is parsed as a new attribute.
                if (i >= s.Length || s[i] != '=')
                {
                    attrs.Add((attrName, string.Empty, false));
                    continue;
                }
                i++;
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                {
                    i++;
                }
                string value;
                if (i < s.Length && (s[i] == '"' || s[i] == '\''))
                {
                    char quote = s[i];
                    // An unterminated quote makes the value run to the end of the input, which
                    // also ends the tag.
                    int end = s.IndexOf(quote, i + 1);
                    if (end < 0)
                    {
                        end = s.Length;
                    }
                    value = s[(i + 1)..end];
                    i = Math.Min(end + 1, s.Length);
                }
                else
                {
                    int end = i;
                    // An unquoted value stops only at whitespace or '>', so in x=1/> the value is
                    // "1/" and the tag is not self-closing.
                    while (end < s.Length && !char.IsWhiteSpace(s[end]) && s[end] != '>')
                    {
                        end++;
                    }
                    value = s[i..end];
                    i = end;
                }
                attrs.Add((attrName, value, true));
            }

            // Self-closing and HTML void elements are never pushed, so they need no end tag.
            bool voidElement = selfClosing || HtmlVoidElements.Contains(source);
            // Inside a dropped element, nothing is written or reported, so only the outermost
            // unlisted element shows up in removed.
            bool rendered = !inDropped && Elements.TryGetValue(source, out _);
            if (!inDropped && !rendered)
            {
                removed.Add("<" + source + ">");
            }
            // An allowed animation element is still refused when any attributeName targets a link
            // or handler; it then becomes a dropped element, content included.
            if (rendered && AnimationElements.Contains(source) && TargetsUnsafeAttribute(attrs))
            {
                rendered = false;
                removed.Add("<" + source + "> on a link or handler");
            }
            // Unwritten elements keep their lowercase name as Output, which is never emitted
            // because Rendered is false.
            string element = rendered ? Elements[source] : source;
            if (rendered)
            {
                sb.Append('<').Append(element);
                AppendAttributes(sb, attrs, removed);
                sb.Append(voidElement ? "/>" : ">");
            }
            // Pushed even when not written, so the content up to the matching end tag is dropped.
            if (!voidElement)
            {
                open.Add((source, element, rendered));
            }
            return i;
        }

        /// <summary>
        /// True when attributeName, once HTML-decoded, names a link ( href,
        /// xlink:href ) or an on* event handler.
        /// </summary>
        private static bool TargetsUnsafeAttribute(
            List<(string Name, string Value, bool Quoted)> attrs)
        {
            // Every attributeName occurrence is checked, not only the first.
            foreach (var attr in attrs)
            {
                if (!attr.Name.Equals("attributeName", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Decoding first means an entity spelling of a target, such as &#104;ref, is still
                // caught. EndsWith catches namespaced forms like xlink:href.
                string target = WebUtility.HtmlDecode(attr.Value).Trim().ToLowerInvariant();
                // "xlink:href" ends with "href" and "onclick" starts with "on"; either match
                // refuses the element.
                if (target.EndsWith("href", StringComparison.Ordinal) ||
                    target.StartsWith("on", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlisted attributes are dropped but reported. Every value is decoded,
        /// policed and re-encoded, so no escaped spelling of a hook survives as live markup.
        /// </summary>
        private static void AppendAttributes(StringBuilder sb,
            List<(string Name, string Value, bool Quoted)> attrs, ICollection<string> removed)
        {
            // Names are compared lowercased and the first occurrence wins; later duplicates are
            // skipped without a report.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var token in attrs)
            {
                string raw = token.Name;
                string value = token.Value;
                bool quoted = token.Quoted;

                string name = raw.ToLowerInvariant();
                if (!seen.Add(name))
                {
                    continue;
                }
                // Handler names are refused before the allow-list, so even a data- or aria- name
                // cannot start with "on".
                if (name.StartsWith("on", StringComparison.Ordinal))
                {
                    removed.Add(name);
                    continue;
                }

                string output;
                if (Attributes.TryGetValue(name, out string? mapped))
                {
                    output = mapped!;
                }
                else if (name.StartsWith("data-", StringComparison.Ordinal) ||
                    name.StartsWith("aria-", StringComparison.Ordinal))
                {
                    // Prefixed names are written in their lowercase form.
                    output = name;
                }
                else
                {
                    removed.Add(name);
                    continue;
                }

                // Values are decoded once, so entity-spelled schemes and quotes are seen by the
                // checks and re-encoded on output.
                string decoded = WebUtility.HtmlDecode(value);
                // A scheme anywhere in the flattened value drops the attribute, not only at the
                // start.
                if (HasScriptOrDataScheme(decoded))
                {
                    removed.Add(name + " with a javascript:/data: value");
                    continue;
                }
                // Links survive only as fragment references: "#icon" is kept, "icon.svg" is
                // dropped.
                if ((name == "href" || name == "xlink:href") && !IsLocalReference(decoded))
                {
                    removed.Add("non-local " + name);
                    continue;
                }
                // Listed attributes may be read as CSS by the consumer, so backslashes are
                // stripped here as in SanitizeCss and no CSS escape can spell url( later.
                if (decoded.Contains('\\') && Attributes.ContainsKey(name))
                {
                    // Attributes.ContainsKey excludes data- and aria- names, whose backslashes are
                    // kept and written as &#92; by AppendEncoded.
                    removed.Add("CSS escape");
                    decoded = decoded.Replace("\\", string.Empty, StringComparison.Ordinal);
                }
                // A style value is kept with external url() rewritten to "none", while any other
                // attribute holding an external url() is dropped whole.
                if (name == "style")
                {
                    decoded = SanitizeCss(decoded, removed);
                }
                else if (HasExternalUrl(decoded))
                {
                    removed.Add("external url()");
                    continue;
                }

                sb.Append(' ').Append(output);
                // Bare attributes are written as the name alone, with no value.
                if (quoted)
                {
                    sb.Append("=\"");
                    // Attribute encoding also escapes double quotes, since every value is written
                    // inside double quotes.
                    AppendEncoded(sb, decoded, attribute: true);
                    sb.Append('"');
                }
            }
        }

        /// <summary>
        /// An end tag closes the nearest open element it names; anything above it
        /// that was left open (never closed, or mis-nested the way HTML allows) is
        /// closed with it, so a broken producer can never shift the rest of the
        /// document into an element it did not write. An end tag with no matching
        /// opening is dropped outright.
        /// </summary>
        private static void CloseElement(StringBuilder sb,
            List<(string Source, string Output, bool Rendered)> open, string name)
        {
            // Names are compared as lowercase source names, and the innermost match is used.
            int match = open.FindLastIndex(e => e.Source == name);
            if (match < 0)
            {
                return;
            }
            // With svg, g and text open, "</g>" writes "</text></g>" and leaves svg open.
            for (int n = open.Count - 1; n >= match; n--)
            {
                if (open[n].Rendered)
                {
                    sb.Append("</").Append(open[n].Output).Append('>');
                }
                // Unwritten entries are popped too, which ends dropping for the content after
                // them.
                open.RemoveAt(n);
            }
        }

        /// <summary>
        /// Element text is decoded once and then encoded back. Inside a style
        /// element it is CSS and goes through the CSS policy.
        /// </summary>
        private static void AppendText(StringBuilder sb, ReadOnlySpan<char> raw, bool isCss, ICollection<string> removed)
        {
            // Entities are decoded before encoding, so "&#60;" comes out as "&lt;".
            AppendRawText(sb, WebUtility.HtmlDecode(raw.ToString()), isCss, removed);
        }

        /// <summary>
        /// CDATA enters here directly, skipping the entity decoding in AppendText.
        /// </summary>
        private static void AppendRawText(StringBuilder sb, string text, bool isCss, ICollection<string> removed)
        {
            AppendEncoded(sb, isCss ? SanitizeCss(text, removed) : text, attribute: false);
        }

        /// <summary>
        /// Declarations only: no external url() (anything local survives), no @import,
        /// no script hooks. Legacy IE expression()/-moz-binding/behavior are neutered.
        /// Backslashes are stripped outright: CSS escapes ( \75 rl(...) ) would otherwise
        /// decode behind every check below at the consumer's parser.
        /// </summary>
        private static string SanitizeCss(string css, ICollection<string> removed)
        {
            // Backslashes go first so that no escape can hide @import, url( or a hook from the
            // later patterns.
            if (css.Contains('\\'))
            {
                removed.Add("CSS escape");
                css = css.Replace("\\", string.Empty, StringComparison.Ordinal);
            }
            if (CssImport.IsMatch(css))
            {
                removed.Add("@import");
                css = CssImport.Replace(css, string.Empty);
            }
            // Local targets are kept verbatim and others replaced, so fill:url(#g) stays while
            // url(x.png) becomes none.
            css = CssUrl.Replace(css, m =>
            {
                if (IsLocalReference(m.Groups[2].Value))
                {
                    return m.Value;
                }
                removed.Add("external url()");
                return "none";
            });
            if (CssExpression.IsMatch(css))
            {
                removed.Add("CSS script hook");
                // For example, "behavior:" becomes "invalid(".
                css = CssExpression.Replace(css, "invalid(");
            }
            return css;
        }

        private static bool HasExternalUrl(string value)
        {
            // True when any url() in the value has a target that is not a fragment.
            return CssUrl.Matches(value).Any(m => !IsLocalReference(m.Groups[2].Value));
        }

        /// <summary>
        /// Only a leading '#' after trimming counts as local; an empty target does not.
        /// </summary>
        private static bool IsLocalReference(string value) => value.Trim().StartsWith('#');

        /// <summary>
        /// Control characters and whitespace inside a value can split a scheme such
        /// as "javascript:"; strip them first.
        /// </summary>
        private static bool HasScriptOrDataScheme(string value)
        {
            // Whitespace and control characters are removed and the rest lowercased, so
            // "Java\tScript:" folds to "javascript:".
            var flat = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c) && !char.IsControl(c))
                {
                    flat.Append(char.ToLowerInvariant(c));
                }
            }
            var folded = flat.ToString();
            return folded.Contains("javascript:", StringComparison.Ordinal) ||
                folded.Contains("vbscript:", StringComparison.Ordinal) ||
                folded.Contains("data:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Single quotes are left as they are because values are always written in double quotes.
        /// </summary>
        private static void AppendEncoded(StringBuilder sb, string value, bool attribute)
        {
            foreach (char c in value)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '\\': sb.Append("&#92;"); break;
                    case '"' when attribute: sb.Append("&quot;"); break;
                    default: sb.Append(c); break;
                }
            }
        }

        /// <summary>
        /// Accepts ASCII letters, digits, '-', '_', ':' and '.', and returns an empty name at the
        /// same index when the first character does not qualify.
        /// </summary>
        private static (string Name, int End) ReadName(string s, int i)
        {
            int start = i;
            while (i < s.Length && (char.IsAsciiLetterOrDigit(s[i]) || s[i] is '-' or '_' or ':' or '.'))
            {
                i++;
            }
            return (s[start..i], i);
        }

        private static bool Starts(string s, int i, string prefix)
        {
            // A prefix longer than the rest of s compares unequal, so checks near the end never
            // match.
            return string.CompareOrdinal(s, i, prefix, 0, prefix.Length) == 0;
        }

        private static int SkipPast(string s, int from, string terminator)
        {
            // A missing terminator consumes the rest of the input.
            int end = s.IndexOf(terminator, from, StringComparison.Ordinal);
            return end < 0 ? s.Length : end + terminator.Length;
        }

        /// <summary>
        /// Declarations and processing instructions. A '[' ahead of the first '>'
        /// opens a bracketed internal subset ({@code &lt;!DOCTYPE svg [ ... ]&gt;}), which
        /// may contain entity declarations and '>' that must not end the declaration.
        /// </summary>
        private static int SkipDeclaration(string s, int i)
        {
            // In <!DOCTYPE svg [<!ENTITY a 'x>'>]>, the '[' comes before the first '>', so the
            // scan skips to ']' and the next '>'. Entity declarations are discarded, never
            // expanded, and an unclosed bracket consumes the rest of the input.
            int gt = s.IndexOf('>', i);
            int open = s.IndexOf('[', i);
            if (open >= 0 && (gt < 0 || open < gt))
            {
                int close = s.IndexOf(']', open);
                if (close < 0)
                {
                    return s.Length;
                }
                gt = s.IndexOf('>', close);
            }
            return gt < 0 ? s.Length : gt + 1;
        }
    }
}
