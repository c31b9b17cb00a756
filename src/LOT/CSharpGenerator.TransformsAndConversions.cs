/*
 * Generates C# source text for a script: plain and transform-pipeline publish statements, regex
 * pattern literals, operand coercions for binary operators, time-unit conversions, and code that
 * reads previous values of nested model fields and mapped-topic scalars. Every method returns or
 * appends code strings and runs nothing itself. The emitted code uses names it does not declare,
 * such as globals, clientId, resolvedBaseTopic, resolvedMappedTopic_* and JsonConvert, so the
 * script that hosts it must already provide them. HandleTypeConversions is the main coercion
 * point: it rewrites both operand strings so their types match, and may replace the operator
 * before the two sides are joined.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalroTix.Models;
using Microsoft.CodeAnalysis.CSharp;

namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
        /// <summary>
        /// Emits a block that resolves the publish topic and then publishes. When the message is a
        /// bytes payload and there are no transformations, the whole publish goes to
        /// AppendTopicPublish. Otherwise the message goes into a temporary string variable, each
        /// transformation rewrites that variable in turn, and PublishAsync sends the final value.
        /// </summary>
        private string GenerateTransformPublish(PublishStatement transformPub)
        {
            var scriptBuilder = new StringBuilder();
            
            string topicCode = Generate(transformPub.Topic);
            
            scriptBuilder.AppendLine($"// -- TransformPublishStatement: start --");
            // The emitted line assigns without declaring, so resolvedBaseTopic must already be
            // declared in the script. It has to come before any publish line, because
            // AppendTopicPublish and PublishAsync both read it.
            scriptBuilder.AppendLine($"resolvedBaseTopic = globals.ResolveWildcardTopic({topicCode}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

            // A bytes payload with nothing to transform never becomes a string. Both message
            // arguments are null, so AppendTopicPublish gets no string form and no bytes variable.
            if (IsBytesPayloadExpression(transformPub.Message) && transformPub.Transformations.Count == 0)
            {
                AppendTopicPublish(scriptBuilder, transformPub, null, null);
                scriptBuilder.AppendLine($"// -- TransformPublishStatement: end --");
                return scriptBuilder.ToString();
            }
            
            string messageCode = Generate(transformPub.Message);
            // The "N" format gives 32 hex digits with no dashes, and 8 of them are kept. This
            // gives a name like tempString_1a2b3c4d, so two transform publishes in the same script
            // scope do not declare the same variable.
            var tempStringUid = Guid.NewGuid().ToString("N").Substring(0, 8);
            var tempString = $"tempString_{tempStringUid}";
            
            scriptBuilder.AppendLine($"string {tempString} = {messageCode};");

            // Steps are emitted in list order, and every step reassigns the same variable. The
            // output of one step is the input of the next, so reordering Transformations changes
            // the result.
            foreach (TransformationNode t in transformPub.Transformations)
            {
                scriptBuilder.AppendLine(GenerateTransformationStep(t, tempString, transformPub.toPublish));
            }

            // bool.ToString() yields "True"/"False", and ToLower turns them into the C# literals
            // true/false. QOS is interpolated as it stands.
            scriptBuilder.AppendLine($"globals.PublishAsync(resolvedBaseTopic, {tempString}, clientId , {transformPub.Retain.ToString().ToLower()}, {transformPub.QOS} , {transformPub.toPublish.ToString().ToLower()});");
            scriptBuilder.AppendLine($"// -- TransformPublishStatement: end --");
            
            return scriptBuilder.ToString();
        }

        /// <summary>
        /// Returns a single statement that reassigns tempString through a globals helper. An
        /// unknown kind gives a comment line, so the value passes through unchanged.
        /// </summary>
        private string GenerateTransformationStep(TransformationNode transform, string tempString, bool isPublished)
        {
            switch (transform.TransformationType)
            {
                case TransformationKind.Filter:
                    // RegexFirstMatch calls ApplyRegexFirstMatch. Regex, and any other filter
                    // method, calls ApplyRegexFilter. In every case a null value is turned into ""
                    // before the call.
                    if (transform.FilterMethod == FilterMethod.RegexFirstMatch)
                    {
                        var pattern = GenerateRegexPattern(transform.FilterPattern);
                        return $"{tempString} = globals.ApplyRegexFirstMatch({tempString}?.ToString() ?? \"\", {pattern});";
                    }
                    else if (transform.FilterMethod == FilterMethod.Regex)
                    {
                        var pattern = GenerateRegexPattern(transform.FilterPattern);
                        return $"{tempString} = globals.ApplyRegexFilter({tempString}?.ToString() ?? \"\", {pattern});";
                    }
                    else
                    {
                        // Default to RegexFilter for backward compatibility
                        var pattern = GenerateRegexPattern(transform.FilterPattern);
                        return $"{tempString} = globals.ApplyRegexFilter({tempString}?.ToString() ?? \"\", {pattern});";
                    }
                case TransformationKind.Trim:
                    // Trim is the only step that passes the variable to its helper without the
                    // ?.ToString() ?? "" guard.
                    return $"{tempString} = globals.ApplyTrim({tempString});";
                case TransformationKind.Replace:
                {
                    // replacementValue holds the generated ReplaceFind expression and
                    // valueToReplace holds the ReplaceWith one. ApplyReplace therefore receives
                    // the find text second and the replacement third.
                    string replacementValue = Generate(transform.ReplaceFind);
                    string valueToReplace = Generate(transform.ReplaceWith);
                    return $"{tempString} = globals.ApplyReplace({tempString}, {replacementValue}, {valueToReplace});";
                }
                case TransformationKind.SplitCsv:
                    // The separator is placed as it stands inside a string literal. The header
                    // flag and isPublished become lowercase bool literals. The script's
                    // resolvedBaseTopic and clientId are passed along with them.
                    return $"{tempString} = globals.ApplySplitCsv({tempString}, \"{transform.CsvSeparator}\", {transform.CsvHasHeaders.ToString().ToLower()}, resolvedBaseTopic, clientId, {isPublished.ToString().ToLower()});";
                    
                default:
                    return $"// Unknown transformation: {transform.TransformationType}";
            }
        }

        /// <summary>
        /// Turns a filter pattern into C# expression text. A string literal becomes a verbatim
        /// literal, so regex backslashes reach the engine unchanged. Example: the LOT token
        /// "\d+\"x" is stripped to \d+\"x, unescaped to \d+"x (\d is kept, \" becomes "), has its
        /// quote doubled, and is emitted as @"\d+""x".
        /// </summary>
        private string GenerateRegexPattern(ASTNode patternNode)
        {
            if (IsStringLiteral(patternNode))
            {
                var patternText = StripStringDelimiters(((LiteralExpression)patternNode).Value?.Value ?? "");
                patternText = UnescapeLotString(patternText);
                // Inside a verbatim literal the only character that needs escaping is the double
                // quote, which is written twice. Backslashes stay as they are.
                var escapedPattern = patternText.Replace("\"", "\"\"");
                return $"@\"{escapedPattern}\"";
            }
            else
            {
                // Any other node is evaluated when the script runs. Its ToString() result is used,
                // and null becomes an empty pattern.
                var patternExpr = Generate(patternNode);
                return $"({patternExpr})?.ToString() ?? \"\"";
            }
        }

        /// <summary>
        /// True only for a literal that is neither empty nor null and whose token type is STRING. A
        /// null Value makes the type comparison false.
        /// </summary>
        private static bool IsStringLiteral(ASTNode node)
        {
            return node is LiteralExpression literal &&
                   !literal.isEmpty &&
                   !literal.isNull &&
                   (literal.Value?.Type == TokenType.STRING);
        }

        /// <summary>
        /// Removes exactly one surrounding pair of quotes when both ends hold one: "abc" becomes
        /// abc. Otherwise Trim removes every leading and trailing quote, so a lone quote of length
        /// 1 becomes "".
        /// </summary>
        private static string StripStringDelimiters(string token)
        {
            if (token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"')
            {
                return token.Substring(1, token.Length - 2);
            }

            // Fallback: remove any quotes
            return token.Trim('"');
        }

        /// <summary>
        /// Decodes the LOT escapes \\, \", \n, \t and \r in one left-to-right pass. Any other
        /// escape keeps its backslash, so regex escapes like \d or \w survive. A backslash that is
        /// the last character fails the i + 1 check and is copied as it stands.
        /// </summary>
        private static string UnescapeLotString(string input)
        {
            var sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '\\' && i + 1 < input.Length)
                {
                    char next = input[i + 1];
                    switch (next)
                    {
                        case '\\':
                            sb.Append('\\');
                            // Skips the character just consumed, so \\ followed by n gives a
                            // backslash and a literal n, not a newline.
                            i++;
                            break;
                        case '"':
                            sb.Append('"');
                            i++;
                            break;
                        case 'n':
                            sb.Append('\n');
                            i++;
                            break;
                        case 't':
                            sb.Append('\t');
                            i++;
                            break;
                        case 'r':
                            sb.Append('\r');
                            i++;
                            break;
                        default:
                            // Preserve unknown escape sequences as-is
                            sb.Append('\\');
                            sb.Append(next);
                            i++;
                            break;
                    }
                }
                else
                {
                    sb.Append(input[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one expression that parses a string into the target type without throwing.
        /// typeVar names the out variable, so it must be unique in the scope it is emitted into.
        /// Example: INT with valueVar s and typeVar v emits int.TryParse(s, ..., out int v) ? v :
        /// 0. Under NumberStyles.Integer, "1.5" fails and gives 0.
        /// </summary>
        private string ConvertTransformedValueToType(string valueVar, string typeVar, ExpressionVarHolder.KeywordType targetType)
        {
            switch (targetType)
            {
                case ExpressionVarHolder.KeywordType.INT:
                    // InvariantCulture fixes '.' as the decimal separator and ignores the host
                    // culture. A failed parse gives 0 or 0.0 and raises no error.
                    return $"int.TryParse({valueVar}, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int {typeVar}) ? {typeVar} : 0";
                    
                case ExpressionVarHolder.KeywordType.DOUBLE:
                    return $"double.TryParse({valueVar}, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double {typeVar}) ? {typeVar} : 0.0";
                    
                case ExpressionVarHolder.KeywordType.BOOL:
                    // bool.TryParse accepts "true"/"false" in any letter case. Anything else gives
                    // false.
                    return $"bool.TryParse({valueVar}, out bool {typeVar}) ? {typeVar} : false";
                    
                case ExpressionVarHolder.KeywordType.STRING:
                    // String, time-string and unlisted types need no parsing, so the value
                    // expression is returned as it stands.
                    return $"{valueVar}";
                    
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    return $"{valueVar}";
                    
                default:
                    return $"{valueVar}";
            }
        }

        /// <summary>
        /// Emits a topic resolution followed by one AppendTopicPublish call. The message is always
        /// wrapped in ConvertToPublishString. A base64 bytes message is also evaluated once into a
        /// uniquely named local, and that local is handed to AppendTopicPublish as the bytes
        /// payload.
        /// </summary>
        private string GeneratePlainPublish(PublishStatement publish)
        {
            var scriptBuilder = new StringBuilder();
            
            string topicCode = Generate(publish.Topic);
            string messageCode = Generate(publish.Message);
            string messageString = $"globals.ConvertToPublishString({messageCode})";
            
            scriptBuilder.AppendLine($"resolvedBaseTopic = globals.ResolveWildcardTopic({topicCode}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");
            if (publish.Message is BytesFromBase64Expression)
            {
                // Uses the same 8-hex-digit GUID suffix as the transform temp variable, so several
                // base64 publishes in one scope get distinct names.
                var payloadBytesVarUid = Guid.NewGuid().ToString("N").Substring(0, 8);
                var payloadBytesVar = $"payload_bytes_b64_{payloadBytesVarUid}";
                scriptBuilder.AppendLine($"var {payloadBytesVar} = {messageCode};");
                AppendTopicPublish(scriptBuilder, publish, messageString, payloadBytesVar);
            }
            else
            {
                AppendTopicPublish(scriptBuilder, publish, messageString, null);
            }
            
            return scriptBuilder.ToString();
        }

        /// <summary>
        /// Maps a keyword type to the C# type name used in emitted declarations. Time strings map
        /// to string, both time-double units map to double, and OBJECT and None map to object.
        /// ARRAY and any unlisted value give "var", which C# accepts only for a local declared with
        /// an initializer.
        /// </summary>
        private string GetCSharpType(ExpressionVarHolder.KeywordType type)
        {
            switch (type)
            {
                case ExpressionVarHolder.KeywordType.DOUBLE:
                    return "double";
                case ExpressionVarHolder.KeywordType.INT:
                    return "int";
                case ExpressionVarHolder.KeywordType.BOOL:
                    return "bool";
                case ExpressionVarHolder.KeywordType.STRING:
                    return "string";
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    return "string";
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                    return "double";
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    return "double";
                case ExpressionVarHolder.KeywordType.ARRAY:
                    return "var";
                case ExpressionVarHolder.KeywordType.OBJECT:
                    return "object";
                case ExpressionVarHolder.KeywordType.None:
                    return "object";
                case ExpressionVarHolder.KeywordType.BYTES:
                    return "byte[]";
            }

            return "var";
        }

        /// <summary>
        /// Rewrites the two operand code strings so a binary operator can join them. It returns the
        /// new strings and possibly a new operator. Types are first unified by null unwrapping and
        /// by CanSmartDefaultUnknown; equal types return early. The remaining pairs go through
        /// string concatenation, then the arithmetic/comparison rules, then the logical rules. For
        /// arithmetic or comparison, a pair that no rule matches throws while the code is
        /// generated.
        /// </summary>
        private (string leftCode, string rightCode, TokenType operatorType) HandleTypeConversions(
            TokenType operatorType, 
            ExpressionVarHolder.KeywordType leftType, 
            ExpressionVarHolder.KeywordType rightType, 
            string leftCode, string rightCode, ASTNode leftNode = null, ASTNode rightNode = null)
        {
            // Arithmetic applies an explicit default at the null boundary; other operators pass null.
            string mathDefault = IsArithmeticOperator(operatorType) ? EmitNullMathContext() : "null";

            // Arithmetic uses the .ForMath converter variants; other operators use the plain converters.
            bool arithmeticContext = IsArithmeticOperator(operatorType);
            // These three names are reused by every numeric coercion below. Arithmetic and
            // non-arithmetic operators therefore stay consistent across all branches.
            string convertDoubleFn = arithmeticContext ? "globals.ConvertToDoubleForMath" : "globals.ConvertToDouble";
            string convertIntFn = arithmeticContext ? "globals.ConvertToIntForMath" : "globals.ConvertToInt";
            string convertInt64Fn = arithmeticContext ? "globals.ConvertToInt64ForMath" : "globals.ConvertToInt64";

            // PLUS with a string or time-string on either side counts as concatenation. Those
            // operands skip null unwrapping below.
            bool stringConcat = operatorType == TokenType.PLUS && (
                leftType == ExpressionVarHolder.KeywordType.STRING ||
                rightType == ExpressionVarHolder.KeywordType.STRING ||
                leftType == ExpressionVarHolder.KeywordType.TIME_STRING ||
                rightType == ExpressionVarHolder.KeywordType.TIME_STRING
            );

            if (!stringConcat)
            {
                if (IsArithmeticOperator(operatorType) || IsComparisonOperator(operatorType))
                {
                    // For arithmetic and comparison, each side's code may be replaced by an
                    // unwrapped form that uses the chosen mathDefault. The node, code and type are
                    // passed together.
                    leftCode = MaybeUnwrapOnErrorNullableReturn(leftNode, leftCode, leftType, mathDefault);
                    rightCode = MaybeUnwrapOnErrorNullableReturn(rightNode, rightCode, rightType, mathDefault);
                }
            }

            // When CanSmartDefaultUnknown accepts the left type against the right one, the left
            // side takes the right side's type. INT picks the int or Int64 converter. Any other
            // type that passes IsNumericType uses the double converter. BOOL uses ConvertToBool.
            // Any other type changes only the recorded type. Example: with right INT and no Int64
            // node, left code x becomes convertIntFn(x, default).
            if (CanSmartDefaultUnknown(leftType, rightType))
            {
                leftType = rightType;
                if (IsNumericType(rightType))
                {
                    // Int64 is chosen when either node needs 64-bit math, although the recorded
                    // type stays INT.
                    bool leftNeedsLong = rightType == ExpressionVarHolder.KeywordType.INT && (NodeNeedsInt64Math(leftNode) || NodeNeedsInt64Math(rightNode));
                    leftCode = rightType == ExpressionVarHolder.KeywordType.INT
                        ? (leftNeedsLong ? $"{convertInt64Fn}({leftCode}, {mathDefault})" : $"{convertIntFn}({leftCode}, {mathDefault})")
                        : $"{convertDoubleFn}({leftCode}, {mathDefault})";
                }
                else if (rightType == ExpressionVarHolder.KeywordType.BOOL)
                {
                    leftCode = $"globals.ConvertToBool({leftCode}, {mathDefault})";
                }
            }
            else if (CanSmartDefaultUnknown(rightType, leftType))
            {
                rightType = leftType;
                if (IsNumericType(leftType))
                {
                    bool rightNeedsLong = leftType == ExpressionVarHolder.KeywordType.INT && (NodeNeedsInt64Math(leftNode) || NodeNeedsInt64Math(rightNode));
                    rightCode = leftType == ExpressionVarHolder.KeywordType.INT
                        ? (rightNeedsLong ? $"{convertInt64Fn}({rightCode}, {mathDefault})" : $"{convertIntFn}({rightCode}, {mathDefault})")
                        : $"{convertDoubleFn}({rightCode}, {mathDefault})";
                }
                else if (leftType == ExpressionVarHolder.KeywordType.BOOL)
                {
                    rightCode = $"globals.ConvertToBool({rightCode}, {mathDefault})";
                }
            }
            else if (
                leftType == ExpressionVarHolder.KeywordType.None &&
                rightType == ExpressionVarHolder.KeywordType.None
            )
            {
                leftType = ExpressionVarHolder.KeywordType.STRING;
                rightType = ExpressionVarHolder.KeywordType.STRING;
            }

            // Equal types need no conversion. This is also why TIME_STRING with TIME_STRING, or
            // two time doubles of the same unit, never reach the time branches below.
            if (leftType == rightType)
            {
                return (leftCode, rightCode, operatorType);
            }

            // Handle string concatenation
            if (operatorType == TokenType.PLUS)
            {
                if (leftType == ExpressionVarHolder.KeywordType.STRING || 
                    rightType == ExpressionVarHolder.KeywordType.STRING)
                {
                    if (leftType != ExpressionVarHolder.KeywordType.STRING && 
                        leftType != ExpressionVarHolder.KeywordType.TIME_STRING)
                    {
                        leftCode = EmitConcatToString(leftCode);
                        leftType = ExpressionVarHolder.KeywordType.STRING;
                    }
                    if (rightType != ExpressionVarHolder.KeywordType.STRING && 
                        rightType != ExpressionVarHolder.KeywordType.TIME_STRING)
                    {
                        rightCode = EmitConcatToString(rightCode);
                        rightType = ExpressionVarHolder.KeywordType.STRING;
                    }
                    return (leftCode, rightCode, operatorType);
                }
            }

            // The branches below are tried in order, and the first match wins. Only the sides that
            // need it are rewritten, so after each branch the two recorded types normally agree.
            if (IsComparisonOperator(operatorType) || 
                IsArithmeticOperator(operatorType))
            {
                // Handle time double conversions properly with explicit units

                // Left is TIME_DOUBLE and Right is DOUBLE or STRING
                if (IsTimeDoubleType(leftType) && 
                    (rightType == ExpressionVarHolder.KeywordType.DOUBLE || 
                     IsTimeDoubleType(rightType) || 
                     rightType == ExpressionVarHolder.KeywordType.STRING))
                {
                    if (rightType == ExpressionVarHolder.KeywordType.STRING)
                    {
                        // The enum value is interpolated, so the helper receives its member name,
                        // such as "TIME_DOUBLE_SECONDS", as the unit.
                        rightCode = $"globals.ConvertTimeStringToDouble({rightCode}, \"{leftType}\")";
                        rightType = leftType;
                    }
                    else if (rightType == ExpressionVarHolder.KeywordType.DOUBLE)
                    {
                        rightCode = ConvertDoubleToTimeUnit(rightCode, leftType);
                        rightType = leftType;
                    }
                    else if (IsTimeDoubleType(rightType))
                    {
                        rightCode = ConvertTimeDoubleUnits(rightCode, rightType, leftType);
                        rightType = leftType;
                    }
                }
                // Right is TIME_DOUBLE and Left is DOUBLE or STRING
                else if (IsTimeDoubleType(rightType) && 
                         (leftType == ExpressionVarHolder.KeywordType.DOUBLE || 
                          IsTimeDoubleType(leftType) || 
                          leftType == ExpressionVarHolder.KeywordType.STRING))
                {
                    if (leftType == ExpressionVarHolder.KeywordType.STRING)
                    {
                        leftCode = $"globals.ConvertTimeStringToDouble({leftCode}, \"{rightType}\")";
                        leftType = rightType;
                    }
                    else if (leftType == ExpressionVarHolder.KeywordType.DOUBLE)
                    {
                        leftCode = ConvertDoubleToTimeUnit(leftCode, rightType);
                        leftType = rightType;
                    }
                    else if (IsTimeDoubleType(leftType))
                    {
                        leftCode = ConvertTimeDoubleUnits(leftCode, leftType, rightType);
                        leftType = rightType;
                    }
                }
                // Handle time string conversions
                else if ((leftType == ExpressionVarHolder.KeywordType.TIME_STRING) && 
                        (rightType == ExpressionVarHolder.KeywordType.STRING || rightType == ExpressionVarHolder.KeywordType.TIME_STRING))
                {
                    leftCode = $"globals.ConvertToDateTime({leftCode})";
                    rightCode = $"globals.ConvertToDateTime({rightCode})";
                    leftType = ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
                    rightType = ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
                }
                else if ((rightType == ExpressionVarHolder.KeywordType.TIME_STRING) && 
                        (leftType == ExpressionVarHolder.KeywordType.STRING || leftType == ExpressionVarHolder.KeywordType.TIME_STRING))
                {
                    leftCode = $"globals.ConvertToDateTime({leftCode})";
                    rightCode = $"globals.ConvertToDateTime({rightCode})";
                    leftType = ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
                    rightType = ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
                }
                // Handle time double vs time string
                else if (((IsTimeDoubleType(leftType)) && 
                         rightType == ExpressionVarHolder.KeywordType.TIME_STRING && IsComparisonOperator(operatorType)) ||
                        (leftType == ExpressionVarHolder.KeywordType.TIME_STRING && 
                         (IsTimeDoubleType(rightType))))
                {
                    if (IsTimeDoubleType(leftType))
                    {
                        leftCode = $"globals.ConvertTimeDoubleToDateTime({leftCode}, \"{leftType}\")";
                        leftType = ExpressionVarHolder.KeywordType.TIME_STRING;
                    }
                    else
                    {
                        leftCode = $"globals.ConvertToDateTime({leftCode})";
                    }
                    
                    if (IsTimeDoubleType(rightType))
                    {
                        rightCode = $"globals.ConvertTimeDoubleToDateTime({rightCode}, \"{rightType}\")";
                        rightType = ExpressionVarHolder.KeywordType.TIME_STRING;
                    }
                    else
                    {
                        rightCode = $"globals.ConvertToDateTime({rightCode})";
                    }
                }
                // Handle time string with number arithmetic (additional time)
                else if (((leftType == ExpressionVarHolder.KeywordType.TIME_STRING && 
                         (rightType == ExpressionVarHolder.KeywordType.INT || rightType == ExpressionVarHolder.KeywordType.DOUBLE)) ||
                        (rightType == ExpressionVarHolder.KeywordType.TIME_STRING && 
                         (leftType == ExpressionVarHolder.KeywordType.INT || leftType == ExpressionVarHolder.KeywordType.DOUBLE))) &&
                        IsArithmeticOperator(operatorType))
                {
                    if (rightType == ExpressionVarHolder.KeywordType.INT ||
                        rightType == ExpressionVarHolder.KeywordType.DOUBLE)
                    {
                        // The whole result is moved into leftCode. rightCode is blanked and the
                        // operator becomes NOTHING, so joining the parts yields just this call.
                        // The format comes quoted from the left node's accumulator.
                        leftCode = $"globals.PerformTimeStringArithmetic({leftCode}, (double){rightCode}, \"{GetOperatorSymbol(operatorType)}\",\"{leftNode.Acumulator.ExpressionTypeAdditionalInfo}\" )";
                        leftType = ExpressionVarHolder.KeywordType.TIME_STRING;
                        rightCode = "";
                        operatorType = TokenType.NOTHING;
                    }
                    else if (leftType == ExpressionVarHolder.KeywordType.INT ||
                             leftType == ExpressionVarHolder.KeywordType.DOUBLE)
                    {
                        var rightNodeTime = rightNode as TimestampExpression;
                        // A TimestampExpression's TimeFormat is inserted without quotes, so it
                        // acts as code. Any other node's accumulator info is wrapped in quotes as
                        // a literal.
                        string rightTimeFormat = rightNodeTime != null
                            ? $"{rightNodeTime.TimeFormat}"
                            : $"\"{rightNode.Acumulator.ExpressionTypeAdditionalInfo}\"";
                        
                        // Mirror case: the result lives in rightCode, leftCode is blanked and the
                        // operator becomes NOTHING; a non-timestamp rightNode supplies its format
                        // from its accumulator, as the left case does.
                        rightCode = $"globals.PerformTimeStringArithmetic({rightCode}, (double){leftCode}, \"{GetOperatorSymbol(operatorType)}\",{rightTimeFormat} )";
                        rightType = ExpressionVarHolder.KeywordType.TIME_STRING;
                        leftCode = "";
                        operatorType = TokenType.NOTHING;
                    }
                }
                // Handle basic type mixing
                else if ((leftType == ExpressionVarHolder.KeywordType.STRING && 
                         rightType == ExpressionVarHolder.KeywordType.DOUBLE) ||
                        (leftType == ExpressionVarHolder.KeywordType.DOUBLE && 
                         rightType == ExpressionVarHolder.KeywordType.STRING))
                {
                    if (leftType == ExpressionVarHolder.KeywordType.STRING)
                    {
                        leftCode = $"{convertDoubleFn}({leftCode}, {mathDefault})";
                        leftType = ExpressionVarHolder.KeywordType.DOUBLE;
                    }
                    else
                    {
                        rightCode = $"{convertDoubleFn}({rightCode}, {mathDefault})";
                        rightType = ExpressionVarHolder.KeywordType.DOUBLE;
                    }
                }
                else if ((leftType == ExpressionVarHolder.KeywordType.STRING && 
                         rightType == ExpressionVarHolder.KeywordType.INT) ||
                        (leftType == ExpressionVarHolder.KeywordType.INT && 
                         rightType == ExpressionVarHolder.KeywordType.STRING))
                {
                    if (leftType == ExpressionVarHolder.KeywordType.STRING)
                    {
                        leftCode = $"{convertIntFn}({leftCode}, {mathDefault})";
                        leftType = ExpressionVarHolder.KeywordType.INT;
                    }
                    else
                    {
                        rightCode = $"{convertIntFn}({rightCode}, {mathDefault})";
                        rightType = ExpressionVarHolder.KeywordType.INT;
                    }
                }
                else if ((leftType == ExpressionVarHolder.KeywordType.STRING && 
                         rightType == ExpressionVarHolder.KeywordType.BOOL) ||
                        (leftType == ExpressionVarHolder.KeywordType.BOOL && 
                         rightType == ExpressionVarHolder.KeywordType.STRING))
                {
                    if (leftType == ExpressionVarHolder.KeywordType.STRING)
                    {
                        leftCode = $"globals.ConvertToBool({leftCode}, {mathDefault})";
                        leftType = ExpressionVarHolder.KeywordType.BOOL;
                    }
                    else
                    {
                        rightCode = $"globals.ConvertToBool({rightCode}, {mathDefault})";
                        rightType = ExpressionVarHolder.KeywordType.BOOL;
                    }
                }
                else if ((leftType == ExpressionVarHolder.KeywordType.DOUBLE && 
                         rightType == ExpressionVarHolder.KeywordType.INT) ||
                        (leftType == ExpressionVarHolder.KeywordType.INT && 
                         rightType == ExpressionVarHolder.KeywordType.DOUBLE))
                {
                    if (leftType == ExpressionVarHolder.KeywordType.INT)
                    {
                        leftCode = $"(double){leftCode}";
                        leftType = ExpressionVarHolder.KeywordType.DOUBLE;
                    }
                    else
                    {
                        rightCode = $"(double){rightCode}";
                        rightType = ExpressionVarHolder.KeywordType.DOUBLE;
                    }
                }
                else
                {
                    // Any other pair, such as BOOL with INT, stops code generation with this
                    // exception.
                    throw new Exception($"Type mismatch: cannot apply operator '{operatorType}' to operands of type '{leftType}' and '{rightType}'.");
                }
            }
            else if (IsLogicalOperator(operatorType))
            {
                if (leftType != ExpressionVarHolder.KeywordType.BOOL)
                {
                    leftCode = $"globals.ConvertToBool({leftCode}, {mathDefault})";
                    leftType = ExpressionVarHolder.KeywordType.BOOL;
                }
                if (rightType != ExpressionVarHolder.KeywordType.BOOL)
                {
                    rightCode = $"globals.ConvertToBool({rightCode}, {mathDefault})";
                    rightType = ExpressionVarHolder.KeywordType.BOOL;
                }
            }

            // Operators that are not comparison, arithmetic or logical reach this point with their
            // types unchanged, even when the types differ.
            return (leftCode, rightCode, operatorType);
        }

// Helper methods for time unit conversion
        private bool IsTimeDoubleType(ExpressionVarHolder.KeywordType type)
        {
            // True only for the two time-double units.
            return type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS || 
                   type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS;
        }

        /// <summary>
        /// Converts a time-double expression between seconds and milliseconds. The same unit is
        /// returned as it stands, seconds to milliseconds appends * 1000, and milliseconds to
        /// seconds appends / 1000. Any other pair throws.
        /// </summary>
        private string ConvertTimeDoubleUnits(string code, ExpressionVarHolder.KeywordType fromType, ExpressionVarHolder.KeywordType toType)
        {
            if (fromType == toType) return code;
            
            if (fromType == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS && 
                toType == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS)
            {
                return $"{code} * 1000";
            }
            
            if (fromType == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS && 
                toType == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS)
            {
                return $"{code} / 1000";
            }
            
            throw new Exception($"Unsupported time unit conversion from '{fromType}' to '{toType}'.");
        }

        /// <summary>
        /// A plain double is taken as seconds. A seconds target keeps it as it stands, and a
        /// milliseconds target scales it, so 2.5 becomes 2.5 * 1000, that is 2500 ms. Any other
        /// target throws.
        /// </summary>
        private string ConvertDoubleToTimeUnit(string code, ExpressionVarHolder.KeywordType targetType)
        {
            if (targetType == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS)
            {
                return code; // Assume seconds by default
            }
            
            if (targetType == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS)
            {
                return $"{code} * 1000";
            }
            
            throw new Exception($"Unsupported time unit '{targetType}'.");
        }

        /// <summary>
        /// For each field, emits code that builds the field's topic pattern and pulls its previous
        /// value out of the parent dictionary. Each non-null array or nested value is written back
        /// into the parent in parsed form. Nested fields recurse with their own dictionary and
        /// topic variable as the new parents. Variable names come from the dotted path: parent a
        /// with field b gives a.b, then a_b.
        /// </summary>
        private string PrepareProcessNestedFields(IEnumerable<ModelProvider.ModelField> fields, IModelContainer container, string parentPath, string parentDict, string parentTopicVar)
    {
        var nestedGenSB = new StringBuilder();

        foreach (var field in fields)
        {
            string fieldName = field.Name;
            string fieldPath = string.IsNullOrEmpty(parentPath) ? field.Name : parentPath + "." + field.Name;
            string safeFieldName = fieldPath.Replace('.', '_');
            
            string currentParentDict = parentDict;
            string currentFieldKey = field.Name;

            // The doubled braces collapse to single ones, so the script receives an interpolated
            // string. For parent topic variable fieldTopicPattern_a and field b, the emitted line
            // is string fieldTopicPattern_a_b = $"{fieldTopicPattern_a}/b". Only the field's own
            // name is appended, not the full path.
            nestedGenSB.AppendLine($"string fieldTopicPattern_{safeFieldName} = $\"{{{parentTopicVar}}}/{fieldName}\";");
            
            // Extract the previous value by parsing the parent dictionary.
            if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY)
            {
                // Array fields: the stored value's ToString() is parsed as a JSON list of
                // dictionaries. A parse failure is swallowed, and a missing, null or unparsable
                // value leaves an empty list.
                nestedGenSB.AppendLine($"List<Dictionary<string, object>> prev_{safeFieldName}_list = null;");
                nestedGenSB.AppendLine($"if ({currentParentDict}.ContainsKey(\"{currentFieldKey}\") && {currentParentDict}[\"{currentFieldKey}\"] != null)");
                nestedGenSB.AppendLine("{");
                nestedGenSB.AppendLine("    try");
                nestedGenSB.AppendLine("    {");
                nestedGenSB.AppendLine($"        prev_{safeFieldName}_list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>({currentParentDict}[\"{currentFieldKey}\"].ToString());");
                nestedGenSB.AppendLine("    }");
                // This string is not interpolated, so the doubled braces reach the script as
                // written. They parse as an empty block inside the catch block.
                nestedGenSB.AppendLine("    catch {{  }}");
                nestedGenSB.AppendLine("}");
                nestedGenSB.AppendLine($"if (prev_{safeFieldName}_list == null) prev_{safeFieldName}_list = new List<Dictionary<string, object>>();");
                // Writing the parsed list back replaces the raw entry. Later emitted code can then
                // change the parent dictionary's list in place.
                nestedGenSB.AppendLine($"{currentParentDict}[\"{currentFieldKey}\"] = prev_{safeFieldName}_list;");
            }
            else if (field.IsNested)
            {
                // Nested fields start from an empty dictionary. The stored value is parsed as a
                // JSON object when present, and any failure keeps the empty one.
                nestedGenSB.AppendLine($"var prev_{safeFieldName}_dict = new Dictionary<string, object>();");
                nestedGenSB.AppendLine($"if ({currentParentDict}.ContainsKey(\"{currentFieldKey}\") && {currentParentDict}[\"{currentFieldKey}\"] != null)");
                nestedGenSB.AppendLine("{");
                nestedGenSB.AppendLine($"    try {{ prev_{safeFieldName}_dict = JsonConvert.DeserializeObject<Dictionary<string, object>>({currentParentDict}[\"{currentFieldKey}\"].ToString()); }} catch {{}}");
                nestedGenSB.AppendLine("}");
                nestedGenSB.AppendLine($"{currentParentDict}[\"{currentFieldKey}\"] = prev_{safeFieldName}_dict;");
                
                // Recursively call.
                nestedGenSB.AppendLine(PrepareProcessNestedFields(field.Fields.Values, field, fieldPath, $"prev_{safeFieldName}_dict", $"fieldTopicPattern_{safeFieldName}"));
            }
            else
            {
                // Scalar fields go to GeneratePrevValueVar with the parent dictionary and key.
                nestedGenSB.AppendLine(GeneratePrevValueVar(field, currentParentDict, currentFieldKey, safeFieldName));
            }
        }
        return nestedGenSB.ToString();
    }

        /// <summary>
        /// Emits extraction for one scalar model field read from a mapped MQTT topic.
        /// An empty payload falls back to the field's declared default; otherwise the payload is coerced to the field type.
        /// </summary>
        private void AppendMappedTopicScalar(
            StringBuilder sb,
            ModelProvider.ModelField field,
            IModelContainer container,
            string fieldVar)
        {
            string csharpType = GetCSharpType(field.SpecificType.Type);
            // Strict coercion is emitted only when the container is a ModelProvider with a
            // constraint vocabulary and the field type is scalar. All other cases use the globals
            // read helper.
            bool validateMapped = container is ModelProvider mp
                                  && mp.HasConstraintVocabulary
                                  && ModelPayloadValidator.IsScalar(field.SpecificType.Type);
            // FormatLiteral with quoting gives a quoted C# string literal with special characters
            // escaped, so any container or field name can be emitted as an argument.
            string containerLit = Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(container.Name ?? "", true);
            string fieldLit = Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(field.Name ?? "", true);
            // Emitted as enum member access text, for example ExpressionVarHolder.KeywordType.INT,
            // so the script names the type it needs.
            string keyword = $"ExpressionVarHolder.KeywordType.{field.SpecificType.Type}";

            // Declared without an initializer. Every emitted branch below either assigns it or
            // returns, which satisfies C# definite assignment.
            sb.AppendLine($"{csharpType} {fieldVar}_value;");
            // resolvedMappedTopic_{fieldVar} must already be declared in the emitted code for this
            // line to compile.
            sb.AppendLine($"string {fieldVar}_raw = globals.GetTopicPayload(resolvedMappedTopic_{fieldVar});");
            sb.AppendLine($"if (string.IsNullOrEmpty({fieldVar}_raw))");
            sb.AppendLine("{");
            if (field.Value != null)
            {
                // Declaration/coalesce default (LOT).
                string defCode = Generate(field.Value, int.MaxValue, true, false);
                sb.AppendLine($"    {fieldVar}_value = {defCode};");
            }
            else
            {
                // No payload and no default: the read helper applies the mapping-required policy.
                sb.AppendLine($"    globals.GetTopicPayloadAsType(resolvedMappedTopic_{fieldVar}, {keyword}, {containerLit}, true);");
                sb.AppendLine("    return;");
            }
            sb.AppendLine("}");
            sb.AppendLine("else");
            sb.AppendLine("{");
            if (validateMapped)
            {
                // The coerced result is cast to the field's C# type. Coercion failures are left to
                // CoerceTopicScalarOrThrow.
                sb.AppendLine($"    {fieldVar}_value = ({csharpType})TalroTix.Models.ModelPayloadValidator.CoerceTopicScalarOrThrow({containerLit}, {fieldLit}, {keyword}, {fieldVar}_raw);");
            }
            else
            {
                sb.AppendLine($"    object {fieldVar}_read = globals.GetTopicPayloadAsType(resolvedMappedTopic_{fieldVar}, {keyword}, {containerLit}, true);");
                // A null read ends the emitted code early, so the cast below only sees a non-null
                // value.
                sb.AppendLine($"    if ({fieldVar}_read == null) return;");
                sb.AppendLine($"    {fieldVar}_value = ({csharpType}){fieldVar}_read;");
            }
            sb.AppendLine("}");
        }
    }
}
