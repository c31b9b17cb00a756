/*
 * Checks a model's field constraints when it is deployed and returns the first problem as a
 * message, or null when every field passes. ValidateAndCompile first decides whether the model
 * receives topic-triggered payloads. It then walks the top-level fields, rejecting a required
 * field that has neither source nor default, before handing each field to ValidateField.
 * ValidateField classifies the field type, checks each constraint against that type, folds numeric
 * bounds into one range, compiles MATCHES patterns onto their constraint objects, and finally
 * tests the declared default. The exception type at the end carries the model, field and
 * constraint names for a payload that breaks these rules at run time.
 */
using System;
using System.Text.RegularExpressions;
using TalroTix.LOT;

namespace TalroTix.Models
{
    /// <summary>
    /// Compile-time validation of declared model constraints. A bad bound, an empty IN list,
    /// an unusable MATCHES pattern, or a constraint that could never be satisfied is rejected
    /// when the model is deployed, instead of failing on every payload at RUN time.
    /// </summary>
    internal static class ModelConstraintDeploy
    {
        /// <summary>Returns null when ok; otherwise an error. Nested fields are skipped.</summary>
        public static string ValidateAndCompile(ModelProvider model)
        {
            // A model that is not declared standalone but has a field used in a trigger or mapped
            // to a topic receives topic-triggered payloads.
            bool validatedModel = false;
            // Only models not declared standalone are scanned; a declared model keeps
            // validatedModel false, so it never gets the required-field check below.
            if (!model.IsDeclaredModel)
            {
                // The scan stops at the first field that is used in a trigger or mapped to a
                // topic; one such field is enough to mark the whole model.
                foreach (var candidate in model.Fields.Values)
                    if (candidate.isUsedInTrigger || !string.IsNullOrEmpty(candidate.MappedTopic))
                    {
                        validatedModel = true;
                        break;
                    }
            }

            foreach (var field in model.Fields.Values)
            {
                // Nested fields get no checks here, neither the required-field rule nor constraint
                // validation.
                if (field.IsNested) continue;

                // Deploy-time completeness check: a field declared on a topic-triggered model with
                // no source and no default would arrive null on EVERY run. Reject it up front
                // instead, using the same rule the run-time verdict applies to the received payload.
                if (validatedModel && model.HasConstraintVocabulary && ModelPayloadValidator.IsRequired(field))
                {
                    // This error also needs the model to have constraint vocabulary; which fields
                    // count as required is decided by ModelPayloadValidator.IsRequired.
                    return $"Model '{model.Name}' field '{field.Name}' is required on every topic-triggered run but has no topic and no default. "
                         + "Add WITH <value> or WITH TOPIC.";
                }

                // The third argument is the model's HasConstraintVocabulary flag, not the local
                // topic-triggered flag; inside ValidateField it decides whether an unconstrained
                // field's default is still type-checked. A null model name is shown as an empty
                // string in messages.
                var err = ValidateField(model.Name ?? "", field, model.HasConstraintVocabulary);
                // Validation stops at the first failing field, so at most one error is reported
                // per deploy attempt.
                if (err != null) return err;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the field passes, or the first failure, formatted by Fail with the
        /// model and field names.
        /// </summary>
        private static string ValidateField(string modelName, ModelProvider.ModelField leaf, bool validatedModel)
        {
            string fieldName = leaf.Name ?? "(field)";
            string Fail(string what) => $"Model '{modelName}' field '{fieldName}': {what}";

            var type = leaf.SpecificType.Type;
            // TIME_STRING is handled as a string, and both time-in-milliseconds and
            // time-in-seconds are handled as doubles, so the same constraint rules apply to them.
            bool isString = type == ExpressionVarHolder.KeywordType.STRING
                         || type == ExpressionVarHolder.KeywordType.TIME_STRING;
            bool isInt = type == ExpressionVarHolder.KeywordType.INT;
            bool isDouble = type == ExpressionVarHolder.KeywordType.DOUBLE
                         || type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS
                         || type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
            bool isNumeric = isInt || isDouble;
            bool isBool = type == ExpressionVarHolder.KeywordType.BOOL;
            // A null or empty constraint list skips every constraint check; the default may still
            // be checked below.
            bool constrained = leaf.Constraints != null && leaf.Constraints.Count > 0;

            // Rejecting non-scalar types here means every later case can assume one of the scalar
            // kinds.
            if (constrained && !ModelPayloadValidator.IsScalar(type))
                return Fail("WITH CONSTRAINT needs a typed scalar field (ADD INT, DOUBLE, STRING or BOOL).");

            // Number bounds compare in double; an INT field additionally insists they are in range.
            double? lower = null, upper = null;

            if (constrained)
            foreach (var c in leaf.Constraints)
            {
                switch (c.Kind)
                {
                    case FieldConstraintKind.Min:
                    case FieldConstraintKind.Max:
                    case FieldConstraintKind.Between:
                        {
                            string word = c.Kind == FieldConstraintKind.Min ? "MIN"
                                        : c.Kind == FieldConstraintKind.Max ? "MAX" : "BETWEEN";
                            if (!isNumeric) return Fail($"{word} is only valid on INT or DOUBLE fields (field is {TypeName(type)}).");

                            // MIN carries only a Low bound and MAX only a High bound, so each side
                            // is checked only for the kinds that use it; BETWEEN checks both.
                            if (c.Kind != FieldConstraintKind.Max && !CheckBound(c.Low, isInt, out var lowErr))
                                return Fail($"{word} bound {lowErr}");
                            if (c.Kind != FieldConstraintKind.Min && !CheckBound(c.High, isInt, out var highErr))
                                return Fail($"{word} bound {highErr}");

                            if (c.Kind == FieldConstraintKind.Between)
                            {
                                double lowV = ToDouble(c.Low), highV = ToDouble(c.High);
                                // Equal bounds pass, leaving a single allowed value.
                                if (lowV > highV)
                                    return Fail($"BETWEEN {Fmt(c.Low)} AND {Fmt(c.High)} has its lower bound above its upper bound.");
                                // Bounds from several constraints are intersected: each lower
                                // bound can only raise lower and each upper bound can only lower
                                // upper. For MIN 5 plus BETWEEN 0 AND 10, lower becomes max(5, 0)
                                // = 5 and upper stays 10.
                                lower = Math.Max(lower ?? lowV, lowV);
                                upper = Math.Min(upper ?? highV, highV);
                            }
                            else if (c.Kind == FieldConstraintKind.Min)
                            {
                                double lowV = ToDouble(c.Low);
                                lower = Math.Max(lower ?? lowV, lowV);
                            }
                            else
                            {
                                double highV = ToDouble(c.High);
                                upper = Math.Min(upper ?? highV, highV);
                            }
                        }
                        // Each constraint can pass on its own yet leave an empty range: MIN 10
                        // with MAX 3 gives lower 10 above upper 3, which is caught after the loop.
                        break;

                    case FieldConstraintKind.In:
                        {
                            // An empty list could never match any value, so it is rejected
                            // outright.
                            if (c.InValues == null || c.InValues.Count == 0)
                                return Fail($"WITH CONSTRAINT IN () requires at least one value.");
                            if (isBool)
                                return Fail($"IN is not valid on BOOL fields.");

                            // Each item must match the field kind. For INT it must be a whole
                            // number within 32 bits, so 3.0 passes and 3.5 fails. For DOUBLE it
                            // may be any number, and for STRING or TIME_STRING it must be a
                            // string.
                            foreach (var item in c.InValues)
                            {
                                if (isString && !(item is string))      return Fail($"IN item {Fmt(item)} is not a string (field is STRING).");
                                if (isInt && !IsIntegralInt32(item))    return Fail($"IN item {Fmt(item)} is not a 32-bit integer (field is INT).");
                                if (isDouble && !IsNumber(item))        return Fail($"IN item {Fmt(item)} is not a number (field is DOUBLE).");
                            }
                        }
                        break;

                    case FieldConstraintKind.Matches:
                        {
                            if (!isString) return Fail("MATCHES constraint is only valid on STRING fields");
                            if (string.IsNullOrEmpty(c.Pattern)) return Fail("MATCHES pattern is empty.");

                            // Convert a bad pattern HERE (at deploy) rather than letting every run
                            // fail later with a raw ArgumentException. The 100 ms match timeout
                            // bounds a compiled regex against a hostile payload.
                            try
                            {
                                // Compiling here is what makes the method compile as well as
                                // validate: the resulting Regex is stored on the constraint object
                                // itself.
                                c.CompiledRegex = new Regex(c.Pattern,
                                    RegexOptions.Compiled | RegexOptions.CultureInvariant,
                                    RegexTimeout);
                            }
                            catch (ArgumentException ex)
                            {
                                // The Regex constructor reports a malformed pattern with
                                // ArgumentException; its message is carried into the deploy error.
                                return Fail("invalid MATCHES regex: " + ex.Message);
                            }
                        }
                        break;

                    case FieldConstraintKind.LengthBetween:
                        {
                            if (!isString) return Fail("LENGTH BETWEEN constraint is only valid on STRING fields");
                            // IsIntegralInt32 accepts an int, an in-range long, or a whole finite
                            // double, so a bound of 2.5 is refused.
                            if (!IsIntegralInt32(c.Low) || !IsIntegralInt32(c.High))
                                return Fail("LENGTH BETWEEN bounds must be whole numbers.");
                            if (ToDouble(c.Low) < 0 || ToDouble(c.High) < 0)
                                return Fail("LENGTH BETWEEN bounds cannot be negative.");
                            // Zero and equal bounds are allowed: LENGTH BETWEEN 3 AND 3 passes,
                            // while 5 AND 2 fails.
                            if (ToDouble(c.Low) > ToDouble(c.High))
                                return Fail($"LENGTH BETWEEN {Fmt(c.Low)} AND {Fmt(c.High)} has its lower bound above its upper bound.");
                        }
                        break;
                }
            }

            // The combined numeric constraints must not be self-contradictory ...
            if (lower.HasValue && upper.HasValue && lower.Value > upper.Value)
                return Fail($"the constraints exclude every value (lower bound {Fmt(lower.Value)} is above upper bound {Fmt(upper.Value)}).");

            // ... and the declared DEFAULT must itself satisfy them: a default that could never
            // pass run-time validation would make the field permanently unusable on any topic
            // that leaves it out.
            if (leaf.DefaultConstant != null && (validatedModel || constrained) && ModelPayloadValidator.IsScalar(type))
            {
                // The default is examined only when it is present and the field is scalar, and
                // only when the field has constraints or the passed-in flag is set.
                if (!DefaultFitsType(type, leaf.DefaultConstant))
                    return Fail($"{"default"} {Fmt(leaf.DefaultConstant)} does not fit the field type {TypeName(type)}.");

                // The default is first coerced to the field type; if coercion fails or yields
                // null, the per-constraint checks are skipped and only the type check above
                // applies. Otherwise each constraint is tested with
                // ModelPayloadValidator.CheckAtom, and the first one broken is named through
                // Describe.
                if (constrained
                    && ModelPayloadValidator.TryCoerce(type, leaf.DefaultConstant, out var defVal, out _)
                    && defVal != null)
                    foreach (var c in leaf.Constraints)
                        if (!ModelPayloadValidator.CheckAtom(defVal, c, out _))
                            return Fail($"{"default"} {Fmt(leaf.DefaultConstant)} violates its own CONSTRAINT {c.Describe()}.");
            }

            // Reaching here means every constraint and, where checked, the default were accepted.
            return null;
        }

        // =====================================================================================
        //  HELPERS
        // =====================================================================================

        /// <summary>Whether a DEFAULT constant fits the field type.</summary>
        private static bool DefaultFitsType(ExpressionVarHolder.KeywordType type, object value) => type switch
        {
            ExpressionVarHolder.KeywordType.INT => IsIntegralInt32(value),
            ExpressionVarHolder.KeywordType.DOUBLE
            or ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS
            or ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => IsNumber(value) && double.IsFinite(ToDouble(value)),
            ExpressionVarHolder.KeywordType.BOOL => value is bool,
            _ => value is string || value is bool || IsNumber(value) // TIME_STRING and any typeless case
        };

        /// <summary>Finite, in range on an INT field.</summary>
        private static bool CheckBound(object bound, bool intField, out string error)
        {
            // On success error stays the empty string, so callers never see null.
            error = "";
            if (!IsNumber(bound)) { error = Fmt(bound) + " is not a number."; return false; }
            if (!double.IsFinite(ToDouble(bound))) { error = Fmt(bound) + " is not finite."; return false; }
            // For INT the bound only has to lie within the int range; a fractional bound such as
            // 2.5 is accepted here.
            if (intField && (ToDouble(bound) < int.MinValue || ToDouble(bound) > int.MaxValue))
            { error = Fmt(bound) + " is outside the 32-bit INT range."; return false; }
            return true;
        }

        /// <summary>
        /// Only these five boxed types count as numbers; a byte or short value does not.
        /// </summary>
        private static bool IsNumber(object v) => v is int || v is long || v is double || v is float || v is decimal;

        /// <summary>
        /// float and decimal values fall through to false, even when they hold a whole number.
        /// </summary>
        private static bool IsIntegralInt32(object v) => v switch
        {
            int => true,
            long l => l >= int.MinValue && l <= int.MaxValue,
            double d => double.IsFinite(d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue,
            _ => false
        };

        /// <summary>
        /// Any non-numeric value becomes NaN, for which every comparison is false; the callers here
        /// check IsNumber or IsIntegralInt32 first.
        /// </summary>
        private static double ToDouble(object v) => v switch
        {
            int i => i,
            long l => l,
            double d => d,
            float f => f,
            decimal m => (double)m,
            _ => double.NaN
        };

        /// <summary>
        /// Numbers are printed with the invariant culture, so 1.5 shows as "1.5" in every locale;
        /// strings are quoted and null shows as NULL.
        /// </summary>
        private static string Fmt(object v) => v switch
        {
            null => "NULL",
            string s => "\"" + s + "\"",
            bool b => b ? "TRUE" : "FALSE",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? "",
            _ => v.ToString() ?? ""
        };

        /// <summary>
        /// Time kinds are reported by their base type and None as "untyped", so messages use the
        /// type words the model syntax accepts; other kinds use their enum name.
        /// </summary>
        private static string TypeName(ExpressionVarHolder.KeywordType type) => type switch
        {
            ExpressionVarHolder.KeywordType.TIME_STRING => "STRING",
            ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS
            or ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => "DOUBLE",
            ExpressionVarHolder.KeywordType.None => "untyped",
            _ => type.ToString()
        };

        /// <summary>
        /// The limit applies to each match run with a compiled MATCHES regex, not to building it.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
    }

    /// <summary>Thrown when an inbound payload violates a model's declared constraints.</summary>
    public sealed class ModelConstraintException : Exception
    {
        public string ModelName { get; }
        public string FieldName { get; }
        public string Constraint { get; }

        /// <summary>
        /// Null arguments become empty strings, so the three name properties are never null.
        /// </summary>
        public ModelConstraintException(string modelName, string fieldName, string constraint, string message)
            : base(message)
        {
            ModelName = modelName ?? "";
            FieldName = fieldName ?? "";
            Constraint = constraint ?? "";
        }
    }
}
