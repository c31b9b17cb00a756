/*
 * Checks a dictionary payload against a model's field declarations and their constraint atoms, and
 * reports the first failure as a ModelConstraintException. TryValidate walks the model's top-level
 * fields and decides, for each one, whether it is present (in statement scope, non-null, not a
 * JSON null). An absent field falls back to its default, fails as REQUIRED, or is skipped.
 * Non-scalar values get only a JSON shape test. Scalar values are coerced through TryCoerce and
 * the TryStrict helpers, and the coerced value is then run through CheckAtom for each constraint.
 * Outside PayloadIs mode, coerced values are collected and written back at the end.
 * ValidateOrThrow, ValidatePublishModelOrThrow and CoerceTopicScalarOrThrow are throwing wrappers
 * over the same logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.LOT;

namespace TalroTix.Models
{
    /// <summary>
    /// MQL 1.1.0 — payload enforcement of a <see cref="ModelProvider"/>'s
    /// CONSTRAINT section. In this precedence: (1) presence — an absent field
    /// falls back to its default, or fails when required; (2) type coercion —
    /// lenient and NON-mutating; a type failure wins over any constraint
    /// failure on the same field; (3) atomic checks in declaration order,
    /// first failure wins.
    /// </summary>
    public static class ModelPayloadValidator
    {
        /// <summary>
        /// Convention-named JSON settings: never guess a type from a string's
        /// shape ("2023-01-05" stays a string). Used wherever the engine parses
        /// a payload as a JObject or deserializes into a dictionary.
        /// </summary>
        public static readonly JsonSerializerSettings NoDateParseSettings =
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// Validates a payload against <paramref name="model"/>. Returns
        /// <c>true</c> when it passes. On <see cref="ModelValidateMode.PublishModel"/>
        /// promoted fields are written back into <paramref name="data"/>; in
        /// <see cref="ModelValidateMode.PayloadIs"/> the payload is never mutated.
        /// A constraint-less model is a true no-op. (MQL 1.1.0)
        /// </summary>
        public static bool TryValidate(ModelProvider model,
            IDictionary<string, object> data, ModelValidateMode mode,
            out ModelConstraintException error)
            => TryValidate(model, data, mode, null, out error);

        /// <summary>
        /// Statement-scoped validation. <paramref name="statementKeys"/> is the
        /// key list the outgoing payload is built from; when set, only those
        /// fields take part. <c>null</c> means every key of the payload is
        /// validated.
        /// </summary>
        public static bool TryValidate(ModelProvider model,
            IDictionary<string, object> data, ModelValidateMode mode,
            ICollection<string> statementKeys, out ModelConstraintException error)
        {
            // An out parameter must be assigned on every path; success paths leave it null, which
            // is what the throwing wrappers test.
            error = null;

            // This check runs before the mode is looked at, so a null model fails in every mode,
            // with empty model and field names and MODEL as the code.
            if (model == null)
            {
                error = new ModelConstraintException(
                    string.Empty, string.Empty, "MODEL",
                    "Model is null for constraint validation.");
                return false;
            }

            // MQL 1.1.0 — the constraint-less fast path: a model with no CONSTRAINT
            // vocabulary is a true no-op. PAYLOAD-IS always validates.
            if (mode != ModelValidateMode.PayloadIs && !model.HasConstraintVocabulary)
            {
                // This return comes before the null-data check, so outside PayloadIs a null
                // payload passes when the model has no constraint vocabulary.
                return true; // no constraints
            }

            // Reached only when constraints apply or the mode is PayloadIs; a null payload then
            // fails with the REQUIRED code and an empty field name.
            if (data == null)
            {
                error = new ModelConstraintException(
                    model.Name ?? string.Empty, string.Empty, "REQUIRED",
                    $"Model '{model.Name}' payload is null.");
                return false;
            }

            // MQL 1.1.0 — coerced scalars written back on PUBLISH.
            List<KeyValuePair<string, object>> promotions = null;

            // Fields are visited in the enumeration order of model.Fields, and the first failing
            // field ends the walk, so with two bad fields only the earlier one is reported.
            foreach (ModelProvider.ModelField field in model.Fields.Values)
            {
                if (field.IsNested)
                {
                    continue; // only top-level fields participate
                }

                string name = field.Name ?? string.Empty;
                // A field with a null or empty name has no payload key to look up, so it takes no
                // part.
                if (name.Length == 0)
                {
                    continue;
                }

                // MQL 1.1.0 — presence-is: a binding is checked only when its
                // payload path is present-and-non-null.
                if (mode == ModelValidateMode.PayloadIs && field.IsBinding &&
                    !ValuePresent(data, statementKeys, name))
                {
                    // The skip happens before the default and REQUIRED logic, so an absent binding
                    // under PayloadIs never has its DEFAULT validated.
                    continue;
                }

                // MQL 1.1.0 — non-scalar fields join validation only under
                // PAYLOAD-IS: an ARRAY/MODELARRAY/OBJECT/MODEL field is skipped
                // in every other mode.
                bool scalarType = IsScalar(field.SpecificType.Type);
                // Any type outside the seven listed in IsScalar counts as non-scalar here, not
                // only the four collection and object kinds named above.
                if (!scalarType && mode != ModelValidateMode.PayloadIs)
                {
                    continue;
                }

                object raw = null;
                // A key that is in the payload but outside statementKeys counts as absent.
                // Example: statementKeys {"a"} with payload {"b": 5} treats b as missing, so b's
                // default or REQUIRED rule applies even though the value exists.
                bool present = (statementKeys == null || statementKeys.Contains(name)) &&
                    data.TryGetValue(name, out raw) && raw != null && !IsJsonNull(raw);

                if (!present)
                {
                    if (!scalarType)
                    {
                        // An absent non-scalar field is skipped.
                        continue;
                    }

                    // A default goes through the same coercion and atoms as a payload value.
                    // Because present is false it is never queued as a promotion, so the default
                    // is not written into the payload.
                    if (field.DefaultConstant != null)
                    {
                        // Validate against the declared DEFAULT.
                        raw = field.DefaultConstant;
                    }
                    else if (IsRequired(field))
                    {
                        // IsRequired decides this. An absent scalar with no default that is a
                        // binding, has a value or topic, or is a collection falls to the else
                        // branch and is skipped.
                        error = new ModelConstraintException(
                            model.Name ?? string.Empty, name, "REQUIRED",
                            $"Model '{model.Name}' field '{name}' is required (it " +
                            "has no default).");
                        return false;
                    }
                    else
                    {
                        continue;
                    }
                }

                // Non-scalar fields: only the JSON shape is checked — there is
                // no scalar to coerce or compare atom-by-atom.
                if (!scalarType)
                {
                    if (HasJsonKind(field.SpecificType.Type, raw))
                    {
                        // A matching shape ends this field's checks, so constraint atoms declared
                        // on a non-scalar field are not evaluated.
                        continue;
                    }

                    // KindName chooses the wording: "a JSON array" for ARRAY and MODELARRAY, "a
                    // JSON object" for everything else.
                    error = new ModelConstraintException(
                        model.Name ?? string.Empty, name, "TYPE",
                        $"Model '{model.Name}' field '{name}' failed TYPE (expected " +
                        $"{KindName(field.SpecificType.Type)}).");
                    return false;
                }

                // Phase 2 — coerce (lenient, NON-mutating).
                if (!TryCoerce(field.SpecificType.Type, raw, out object typed, out string typeMessage))
                {
                    // typeMessage comes from TryCoerce and already names the expected type and the
                    // offending value, for example expected INT, got "abc".
                    error = new ModelConstraintException(
                        model.Name ?? string.Empty, name, "TYPE",
                        $"Model '{model.Name}' field '{name}' failed TYPE ({typeMessage}).");
                    return false;
                }

                // Publish-only write-back: the coerced scalar replaces the raw
                // payload value so the rendered wire value matches what was
                // validated. Never mutates in PayloadIs mode.
                if (mode != ModelValidateMode.PayloadIs && present && typed != null)
                {
                    // The list is created only when needed. Example: under PublishModel, an INT
                    // field whose payload holds the string "42" queues the int 42 to replace that
                    // string.
                    if (promotions == null)
                    {
                        promotions = new List<KeyValuePair<string, object>>();
                    }
                    promotions.Add(new KeyValuePair<string, object>(name, typed));
                }

                // Phase 3 — atomic checks, first failing one wins. Zero constraint
                // atoms is a valid persisted model: the TYPE check already ran.
                if (field.Constraints != null && field.Constraints.Count > 0)
                {
                    // Atoms see the coerced value, not the raw one, so a MIN check on an INT field
                    // compares 42 even when the payload held "42".
                    foreach (FieldConstraint constraint in field.Constraints)
                    {
                        if (!CheckAtom(typed, constraint, out string detail))
                        {
                            // Describe() of the failing atom is used both as the constraint code
                            // and inside the message text.
                            error = new ModelConstraintException(
                                model.Name ?? string.Empty, name,
                                constraint.Describe(),
                                $"Model '{model.Name}' field '{name}' failed CONSTRAINT " +
                                $"{constraint.Describe()} ({detail}).");
                            return false;
                        }
                    }
                }
            }

            // Write-back waits until every field has passed; any earlier return false leaves the
            // payload exactly as it came in, even under PublishModel.
            if (promotions != null)
            {
                foreach (KeyValuePair<string, object> item in promotions)
                {
                    // Only present values are queued, so each key already exists and the indexer
                    // replaces its value rather than adding a new key.
                    data[item.Key] = item.Value;
                }
            }

            return true;
        }

        /// <summary>
        /// MQL 1.1.0 — a field's payload value counts as present only when it is
        /// in scope of the statement keys and non-null. Everything else is absent.
        /// </summary>
        private static bool ValuePresent(IDictionary<string, object> data,
            ICollection<string> statementKeys, string name)
        {
            // This is the same scope-then-value test as the present flag in TryValidate. The two
            // must stay in step, because a binding judged absent here skips every later check.
            if (statementKeys != null && !statementKeys.Contains(name))
            {
                return false;
            }

            return data.TryGetValue(name, out object raw) && raw != null && !IsJsonNull(raw);
        }

        /// <summary>
        /// Throwing form: a non-null <see cref="ModelConstraintException"/> is thrown
        /// to the caller. No-op when the model has no CONSTRAINT vocabulary or the
        /// payload passes.
        /// </summary>
        public static void ValidateOrThrow(ModelProvider model,
            IDictionary<string, object> data, ModelValidateMode mode)
        {
            // Every false return from TryValidate sets error first, so any failure reaches the
            // throw.
            if (!TryValidate(model, data, mode, out ModelConstraintException error) && error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Statement-scoped PUBLISH-time validation: <paramref name="statementKeys"/>
        /// is the key list the serializer serializes, so only those fields
        /// take part (null behaves as <see cref="ValidateOrThrow"/>).
        /// </summary>
        public static void ValidatePublishModelOrThrow(ModelProvider model,
            IDictionary<string, object> data, ICollection<string> statementKeys)
        {
            // On success, coerced values from the walk have already been written into data before
            // this returns.
            if (!TryValidate(model, data, ModelValidateMode.PublishModel, statementKeys,
                out ModelConstraintException error) && error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Coerces a raw topic-bound MODELFIELD scalar to its declared type.
        /// Throws <see cref="ModelConstraintException"/> (TYPE) when the value does
        /// not coerce or coerces to null, so a failed binding aborts the publish
        /// rather than emitting a silently mis-typed topic.
        /// </summary>
        public static object CoerceTopicScalarOrThrow(string modelName, string fieldName,
            ExpressionVarHolder.KeywordType type, string raw)
        {
            // Example: INT with raw "7.0" yields 7, while "7.5" throws. A non-scalar type passes
            // the raw string through unchanged, so only a null raw makes it fail here.
            if (!TryCoerce(type, raw, out object typed, out string message) || typed == null)
            {
                throw new ModelConstraintException(
                    modelName ?? string.Empty, fieldName ?? string.Empty, "TYPE",
                    $"Model '{modelName}' field '{fieldName}' failed TYPE ({message}).");
            }

            return typed;
        }

        /// <summary>
        /// MQL 1.1.0 field requiredness: a scalar MODELFIELD with no binding, no
        /// explicit default, no value, no mapped topic and not a collection is
        /// REQUIRED.
        /// </summary>
        public static bool IsRequired(ModelProvider.ModelField field)
        {
            // Example: a STRING field with no default, binding, value or topic is required; the
            // same field with a DEFAULT, or declared as ARRAY, is not.
            return !field.IsBinding &&
                   !field.HasExplicitDefault &&
                   field.Value == null &&
                   String.IsNullOrEmpty(field.MappedTopic) &&
                   !field.IsCollection &&
                   // MQL 1.1.0 — ARRAY/OBJECT/MODEL(ARRAY) are optional by design (no
                   // scalar value to materialize): only scalar MODELFIELDs are
                   // REQUIRED by default.
                   IsScalar(field.SpecificType.Type);
        }

        internal static bool IsScalar(ExpressionVarHolder.KeywordType type)
        {
            // The two time-double kinds and TIME_STRING count as scalars, so they are coerced and
            // their atoms run like DOUBLE and STRING.
            return type == ExpressionVarHolder.KeywordType.INT ||
                   type == ExpressionVarHolder.KeywordType.DOUBLE ||
                   type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS ||
                   type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS ||
                   type == ExpressionVarHolder.KeywordType.BOOL ||
                   type == ExpressionVarHolder.KeywordType.STRING ||
                   type == ExpressionVarHolder.KeywordType.TIME_STRING;
        }

        /// <summary>
        /// MQL 1.1.0 — a JSON null counts as absent, as does a JsonElement whose
        /// ValueKind is Undefined.
        /// </summary>
        private static bool IsJsonNull(object raw)
        {
            // A default-constructed JsonElement has ValueKind Undefined, so it is treated like a
            // missing value rather than failing coercion.
            if (raw is JsonElement element &&
                (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null))
            {
                return true;
            }

            return raw is JValue jv && jv.Type == JTokenType.Null;
        }

        private static string KindName(ExpressionVarHolder.KeywordType type)
        {
            // Called only for non-scalar fields, so every type that is not an array kind is
            // reported as an object.
            return type == ExpressionVarHolder.KeywordType.ARRAY ||
                   type == ExpressionVarHolder.KeywordType.MODELARRAY
                ? "a JSON array"
                : "a JSON object";
        }

        /// <summary>
        /// Strict (non-coercing) shape test for the non-scalar vocabulary: an
        /// ARRAY/MODELARRAY field takes any JSON array, an OBJECT/MODEL field
        /// any JSON object; every other kind fails.
        /// </summary>
        private static bool HasJsonKind(ExpressionVarHolder.KeywordType type, object raw)
        {
            bool wantsArray = type == ExpressionVarHolder.KeywordType.ARRAY ||
                              type == ExpressionVarHolder.KeywordType.MODELARRAY;
            bool wantsObject = type == ExpressionVarHolder.KeywordType.OBJECT ||
                               type == ExpressionVarHolder.KeywordType.MODEL;
            // A type that is neither array-like nor object-like passes any value, so a non-scalar
            // kind other than these four never fails the shape test.
            if (!wantsArray && !wantsObject)
            {
                return true;
            }

            // The specific JSON node types are matched before the generic IDictionary and IList
            // cases, so each is judged by its own kind first.
            switch (raw)
            {
                case null:
                    return false;
                case JsonElement element:
                    return wantsArray
                        ? element.ValueKind == JsonValueKind.Array
                        : element.ValueKind == JsonValueKind.Object;
                case JArray _:
                    return wantsArray;
                case JObject _:
                    return wantsObject;
                case System.Text.Json.Nodes.JsonArray _:
                    return wantsArray;
                case System.Text.Json.Nodes.JsonObject _:
                    return wantsObject;
                // A plain CLR dictionary satisfies OBJECT or MODEL, and a plain list or array
                // satisfies ARRAY or MODELARRAY.
                case IDictionary _:
                    return wantsObject;
                // A string is rejected even when it holds JSON text; for example "[1,2]" fails an
                // ARRAY field.
                case string _:
                    return false;
                case IList _:
                    return wantsArray;
                // Numbers, booleans and any other value never satisfy a non-scalar shape.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lenient, NON-mutating scalar coercion used by both PUBLISH and
        /// PAYLOAD-IS. On success
        /// <paramref name="typed"/> is the canonical value: INT -> int,
        /// DOUBLE/TIME_DOUBLE_* -> finite double, BOOL -> bool,
        /// STRING/TIME_STRING -> string.
        /// </summary>
        internal static bool TryCoerce(ExpressionVarHolder.KeywordType type, object raw,
            out object typed, out string message)
        {
            // typed stays null on every failure path, which CoerceTopicScalarOrThrow relies on.
            typed = null;
            message = string.Empty;

            switch (type)
            {
                case ExpressionVarHolder.KeywordType.INT:
                    if (TryStrictInt(raw, out int intValue))
                    {
                        typed = intValue;
                        return true;
                    }
                    message = "expected INT, got " + Describe(raw);
                    return false;

                // No unit conversion takes place: 1500 for a millisecond field stays 1500.0.
                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    if (TryStrictDouble(raw, out double doubleValue))
                    {
                        typed = doubleValue; // finite guaranteed
                        return true;
                    }
                    message = "expected a finite DOUBLE, got " + Describe(raw);
                    return false;

                case ExpressionVarHolder.KeywordType.BOOL:
                    if (TryStrictBool(raw, out bool boolValue))
                    {
                        typed = boolValue;
                        return true;
                    }
                    message = "expected BOOL, got " + Describe(raw);
                    return false;

                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING: // temporal string: no parse rule
                    // STRING is lenient: numbers and booleans are accepted and turned into text,
                    // so 42 becomes "42" (see TryStrictString).
                    if (TryStrictString(raw, out string stringValue))
                    {
                        typed = stringValue;
                        return true;
                    }
                    message = "expected STRING, got " + Describe(raw);
                    return false;

                // TryValidate reaches this only for scalar types, because non-scalar fields leave
                // its loop after the shape test. CoerceTopicScalarOrThrow, however, can pass any
                // type here.
                default:
                    // Non-scalar declared types never coerce: the payload value
                    // survives untouched and only the named atoms run.
                    typed = raw;
                    return true;
            }
        }

        /// <summary>
        /// Accepts any CLR integral value within int range, integral floating or decimal values,
        /// integral text, JSON numbers and strings, and JValue wrappers. Example: 3.0 gives 3,
        /// while 3.5 and 3000000000L fail.
        /// </summary>
        internal static bool TryStrictInt(object raw, out int value)
        {
            value = 0;
            switch (raw)
            {
                case int i:
                    value = i;
                    return true;
                case short s:
                    value = s;
                    return true;
                case byte b:
                    value = b;
                    return true;
                case sbyte sb:
                    value = sb;
                    return true;
                case ushort us:
                    value = us;
                    return true;
                // The range test must come before the cast; otherwise 2147483648L would wrap to
                // int.MinValue instead of failing.
                case long l:
                    if (l < int.MinValue || l > int.MaxValue)
                    {
                        return false;
                    }
                    value = (int)l;
                    return true;
                // Unsigned values only need an upper bound, since they cannot fall below
                // int.MinValue.
                case uint ui:
                    if (ui > int.MaxValue)
                    {
                        return false;
                    }
                    value = (int)ui;
                    return true;
                case ulong ul:
                    if (ul > int.MaxValue)
                    {
                        return false;
                    }
                    value = (int)ul;
                    return true;
                case double d:
                    return IntegralToInt(d, out value);
                case float f:
                    return IntegralToInt(f, out value);
                // Truncate detects a fractional part: 30.00m passes as 30, while 30.5m fails.
                case decimal m:
                    if (m != decimal.Truncate(m) || m < int.MinValue || m > int.MaxValue)
                    {
                        return false;
                    }
                    value = (int)m;
                    return true;
                case string text:
                    return TryParseIntegralText(text, out value);
                case JsonElement element:
                    if (element.ValueKind == JsonValueKind.Number)
                    {
                        // TryGetInt64 fails for JSON numbers written with a fraction or exponent,
                        // such as 12.0 or 1e2. Those take the double path below and pass when they
                        // are integral.
                        if (element.TryGetInt64(out long lng))
                        {
                            if (lng < int.MinValue || lng > int.MaxValue)
                            {
                                return false;
                            }
                            value = (int)lng;
                            return true;
                        }
                        // Exceeding int64 is out of the declared range → TYPE-FAILED.
                        return element.TryGetDouble(out double d2) && IntegralToInt(d2, out value);
                    }
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        // A JSON string such as "30" or "30.0" is parsed as text and yields 30.
                        return TryParseIntegralText(element.GetString() ?? string.Empty, out value);
                    }
                    return false;
                // The JValue is unwrapped and the check retried on the CLR value it carries; a
                // JValue holding a type not listed above fails.
                case JValue jv when jv.Value != null:
                    return TryStrictInt(jv.Value, out value);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rejects NaN and Infinity, any fractional part, and anything outside int range. Example:
        /// 42.0 gives 42; -0.5 fails because its floor is -1; 2147483648.0 fails.
        /// </summary>
        private static bool IntegralToInt(double d, out int value)
        {
            value = 0;
            if (!double.IsFinite(d) || d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue)
            {
                return false;
            }
            value = (int)d;
            return true;
        }

        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace and a leading sign but no separators.
        /// The float fallback then accepts "30.0" and "1e3", while "30.5" and "1,000" fail.
        /// </summary>
        private static bool TryParseIntegralText(string text, out int value)
        {
            value = 0;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
            // "30.0" is integral text: parse as a float, then demand integrality.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) &&
                   IntegralToInt(d, out value);
        }

        /// <summary>
        /// Accepts every CLR numeric type, numeric text, and JSON numbers or numeric strings;
        /// whatever the source, the result must be finite to pass.
        /// </summary>
        internal static bool TryStrictDouble(object raw, out double value)
        {
            value = 0;
            switch (raw)
            {
                case double d:
                    value = d;
                    break;
                case float f:
                    value = f;
                    break;
                case int i:
                    value = i;
                    break;
                case long l:
                    value = l;
                    break;
                case short s:
                    value = s;
                    break;
                case byte b:
                    value = b;
                    break;
                case sbyte sb:
                    value = sb;
                    break;
                case uint ui:
                    value = ui;
                    break;
                case ulong ul:
                    value = ul;
                    break;
                case ushort us:
                    value = us;
                    break;
                // A decimal always fits in double's range, but the conversion can round away its
                // last digits.
                case decimal m:
                    value = (double)m;
                    break;
                // Invariant parsing means "1.5" is read the same in every culture. "NaN" and
                // "Infinity" do parse, but the finite check at the end rejects them.
                case string text:
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        return false;
                    }
                    break;
                case JsonElement element:
                    if (element.ValueKind == JsonValueKind.Number)
                    {
                        if (!element.TryGetDouble(out value))
                        {
                            return false;
                        }
                    }
                    else if (element.ValueKind == JsonValueKind.String)
                    {
                        if (!double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;
                // The JValue is unwrapped and its CLR value run through the same switch.
                case JValue jv when jv.Value != null:
                    return TryStrictDouble(jv.Value, out value);
                default:
                    return false;
            }

            // NaN/Infinity never type-check (MQL 1.1.0 rule 3).
            return double.IsFinite(value);
        }

        /// <summary>
        /// Only real booleans and the words true and false are accepted, so 1, 0, "1" and "yes" all
        /// fail a BOOL field.
        /// </summary>
        internal static bool TryStrictBool(object raw, out bool value)
        {
            value = false;
            switch (raw)
            {
                case bool b:
                    value = b;
                    return true;
                case string text:
                    return TryParseBoolText(text, out value);
                case JsonElement element:
                    if (element.ValueKind == JsonValueKind.True)
                    {
                        value = true;
                        return true;
                    }
                    if (element.ValueKind == JsonValueKind.False)
                    {
                        value = false;
                        return true;
                    }
                    return element.ValueKind == JsonValueKind.String &&
                           TryParseBoolText(element.GetString() ?? string.Empty, out value);
                case JValue jv when jv.Value != null:
                    return TryStrictBool(jv.Value, out value);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Example: " TRUE " gives true after trimming and case-insensitive comparison, while "t"
        /// fails.
        /// </summary>
        private static bool TryParseBoolText(string text, out bool value)
        {
            value = false;
            // Culture-independent word match; no numeric shortcuts.
            ReadOnlySpan<char> trimmed = text.AsSpan().Trim();
            if (trimmed.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }
            if (trimmed.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lenient conversion to text: strings pass as they are, booleans become "true"/"false",
        /// numbers become invariant text (42 gives "42", 1.5 gives "1.5"), and date values become
        /// round-trip "o" text.
        /// </summary>
        internal static bool TryStrictString(object raw, out string value)
        {
            value = string.Empty;
            switch (raw)
            {
                case string s:
                    value = s;
                    return true;
                case bool b:
                    value = b ? "true" : "false";
                    return true;
                case DateTime dt:
                    value = dt.ToString("o", CultureInfo.InvariantCulture);
                    return true;
                case DateTimeOffset dto:
                    value = dto.ToString("o", CultureInfo.InvariantCulture);
                    return true;
                case JsonElement element:
                    switch (element.ValueKind)
                    {
                        case JsonValueKind.String:
                            value = element.GetString() ?? string.Empty;
                            return true;
                        case JsonValueKind.Number:
                            // GetRawText keeps the number exactly as written in the JSON, so 1.50
                            // stays "1.50" and 1e3 stays "1e3".
                            value = element.GetRawText();
                            return true;
                        case JsonValueKind.True:
                            value = "true";
                            return true;
                        case JsonValueKind.False:
                            value = "false";
                            return true;
                        // JSON objects, arrays and nulls never count as strings.
                        default:
                            return false;
                    }
                case JValue jv when jv.Value != null:
                    return TryStrictString(jv.Value, out value);
                default:
                    // Numbers render invariantly; other scalars (byte[], Guid, etc.)
                    // never type-check as STRING.
                    if (raw is int || raw is long || raw is short || raw is byte || raw is sbyte ||
                        raw is uint || raw is ulong || raw is ushort || raw is double || raw is float ||
                        raw is decimal)
                    {
                        // Every type listed above implements IFormattable, so the cast cannot
                        // fail, and invariant formatting makes 1.5 read "1.5" in any culture.
                        value = ((IFormattable)raw).ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;
                        return true;
                    }
                    return false;
            }
        }

        /// <summary>
        /// Builds the "got ..." part of TYPE messages, with quotes around string values and long
        /// text shortened by Truncate.
        /// </summary>
        private static string Describe(object raw)
        {
            switch (raw)
            {
                case JsonElement element:
                    switch (element.ValueKind)
                    {
                        case JsonValueKind.Object: return "an object";
                        case JsonValueKind.Array: return "an array";
                        case JsonValueKind.String: return "\"" + Truncate(element.GetString() ?? string.Empty) + "\"";
                        default: return Truncate(element.GetRawText());
                    }
                case string s:
                    return "\"" + Truncate(s) + "\"";
                case bool b:
                    // Booleans appear in upper case here, for example expected INT, got TRUE.
                    return b ? "TRUE" : "FALSE";
                case IDictionary _:
                    return "an object";
                case IList _:
                    return "an array";
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;
                default:
                    return Truncate(raw.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// Keeps the first 64 characters and appends an ellipsis, so a 100-character value shows 64
        /// characters followed by "…".
        /// </summary>
        private static string Truncate(string s) =>
            s.Length > 64 ? s.Substring(0, 64) + "…" : s;

        /// <summary>
        /// Checks one atom against the coerced value and, on failure, puts the reason in detail.
        /// MIN, MAX and BETWEEN bounds are inclusive: MIN 0 accepts 0 and rejects -1 with detail
        /// "got -1".
        /// </summary>
        internal static bool CheckAtom(object typed, FieldConstraint constraint, out string detail)
        {
            detail = string.Empty;
            switch (constraint.Kind)
            {
                case FieldConstraintKind.Min:
                    // AsDouble rejects strings and booleans, so a numeric atom on a STRING or BOOL
                    // field always fails with the value shown in detail.
                    if (!AsDouble(typed, out double minValue) || !AsDouble(constraint.Low, out double minBound))
                    {
                        detail = $"got {typed}";
                        return false;
                    }
                    if (!double.IsFinite(minValue) || minValue < minBound)
                    {
                        detail = "got " + FormatNum(minValue);
                        return false;
                    }
                    return true;

                case FieldConstraintKind.Max:
                    if (!AsDouble(typed, out double maxValue) || !AsDouble(constraint.High, out double maxBound))
                    {
                        detail = $"got {typed}";
                        return false;
                    }
                    if (!double.IsFinite(maxValue) || maxValue > maxBound)
                    {
                        detail = "got " + FormatNum(maxValue);
                        return false;
                    }
                    return true;

                // Both ends are inclusive: bounds 1 and 10 accept 1 and 10 but reject 10.5 with
                // "got 10.5".
                case FieldConstraintKind.Between:
                    if (!AsDouble(typed, out double betweenValue) ||
                        !AsDouble(constraint.Low, out double low) ||
                        !AsDouble(constraint.High, out double high))
                    {
                        detail = $"got {typed}";
                        return false;
                    }
                    if (!double.IsFinite(betweenValue) || betweenValue < low || betweenValue > high)
                    {
                        detail = "got " + FormatNum(betweenValue);
                        return false;
                    }
                    return true;

                case FieldConstraintKind.In:
                    if (constraint.InValues == null || constraint.InValues.Count == 0)
                    {
                        // Unreachable from the parser; stay fail-closed anyway.
                        detail = "empty IN list";
                        return false;
                    }
                    // Candidates are tried in order and the first equal one passes; ValuesEqual
                    // decides equality.
                    foreach (object candidate in constraint.InValues)
                    {
                        if (ValuesEqual(typed, candidate))
                        {
                            return true;
                        }
                    }
                    detail = $"got {typed}";
                    return false;

                case FieldConstraintKind.Matches:
                {
                    // Non-string values are matched against their ToString text, so a BOOL true is
                    // tested as "True".
                    string text = typed?.ToString() ?? string.Empty;
                    System.Text.RegularExpressions.Regex regex = constraint.CompiledRegex;
                    if (regex == null)
                    {
                        // Unreachable from the parser; stay fail-closed anyway.
                        detail = "missing compiled regex";
                        return false;
                    }
                    try
                    {
                        // IsMatch finds a match anywhere in the text unless the pattern anchors
                        // itself, so [0-9]+ matches "ab1".
                        if (!regex.IsMatch(text))
                        {
                            detail = "got \"" + Truncate(text) + "\"";
                            return false;
                        }
                        return true;
                    }
                    catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
                    {
                        // A timeout fails the atom instead of escaping as an exception, so the
                        // caller still gets a ModelConstraintException.
                        detail = "regex timeout";
                        return false;
                    }
                }

                case FieldConstraintKind.LengthBetween:
                {
                    string text = typed?.ToString() ?? string.Empty;
                    if (!AsDouble(constraint.Low, out double lo) || !AsDouble(constraint.High, out double hi))
                    {
                        detail = "invalid length bounds";
                        return false;
                    }
                    int length = text.Length; // chars
                    // Bounds are inclusive, so 3 and 5 accept "abc" and "abcde". Length counts
                    // UTF-16 units, so a character outside the Basic Multilingual Plane counts as
                    // two.
                    if (length < lo || length > hi)
                    {
                        detail = $"length {length}";
                        return false;
                    }
                    return true;
                }

                default:
                    // Any kind not handled above fails the check rather than passing.
                    detail = "unknown constraint";
                    return false;
            }
        }

        /// <summary>
        /// Converts numeric values; strings, booleans and null are rejected, other
        /// objects are parsed from their invariant text.
        /// </summary>
        internal static bool AsDouble(object value, out double number)
        {
            // Only double, float, int, long and decimal convert directly. Other numeric types such
            // as short or uint go through their invariant text, so a uint 7 becomes "7" and then
            // 7.0.
            switch (value)
            {
                case double d:
                    number = d;
                    return true;
                case float f:
                    number = f;
                    return true;
                case int i:
                    number = i;
                    return true;
                case long l:
                    number = l;
                    return true;
                case decimal m:
                    number = (double)m;
                    return true;
                case string _:
                case bool _:
                case null:
                    number = 0;
                    return false;
                default:
                    // Any object whose invariant text does not parse as a number fails.
                    return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }
        }

        /// <summary>
        /// MQL 1.1.0 IN comparison: strings compare only with strings, booleans
        /// only with booleans, else numeric when both sides are numeric.
        /// </summary>
        private static bool ValuesEqual(object left, object right)
        {
            // The comparison is ordinal and case-sensitive, so "A" does not match "a".
            if (left is string ls && right is string rs)
            {
                return string.Equals(ls, rs, StringComparison.Ordinal);
            }

            if (left is bool lb && right is bool rb)
            {
                return lb == rb;
            }

            // A boolean never equals a number, so true does not match a candidate of 1.
            if (left is bool || right is bool)
            {
                return false;
            }

            // Numbers compare by value across types: an INT 3 matches a candidate of 3.0. A string
            // "3" against a number 3 fails AsDouble and ends at Equals, which is false.
            if (AsDouble(left, out double ld) && AsDouble(right, out double rd))
            {
                return ld == rd;
            }

            // Values that are not strings, booleans or numbers fall back to object equality.
            return Equals(left, right);
        }

        /// <summary>
        /// Invariant formatting keeps numbers in detail text the same in every culture; -1.5 always
        /// reads "-1.5".
        /// </summary>
        private static string FormatNum(double value) =>
            value.ToString(CultureInfo.InvariantCulture);
    }
}
