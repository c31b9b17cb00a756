using System;
namespace TalroTix.Commands;

/// <summary>
/// Invokes a registry-described handler method and coerces its result into a
/// <see cref="CommandResult"/>.
/// </summary>
internal static class BrokerCommandInvoker
{
    /// <summary>
    /// Resolves and invokes a handler method, and coerces the result.
    ///
    /// <para>Conventions: zero-parameter methods are invoked with no arguments;
    /// single-string-parameter methods receive the raw provider argument; and
    /// a bool result maps to success with the argument echoed as the message.
    /// Any <see cref="System.Reflection.TargetInvocationException"/> surfaces
    /// as its inner exception's message.</para>
    /// </summary>
    internal static CommandResult Invoke(
        string nameSpace, string handlerName, string methodName, string? argument)
    {
        try
        {
            // Type.GetType with a bare namespace-qualified name only searches the calling assembly
            // and the core library, so a handler defined in another assembly resolves to null here
            // and reports "not found".
            var handlerType = Type.GetType(nameSpace + "." + handlerName);
            if (handlerType is null)
                return Fail($"Handler '{handlerName}' not found.");

            var method = handlerType.GetMethod(
                methodName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (method is null)
                return Fail($"Method '{methodName}' not found in '{handlerName}'.");

            return Coerce(InvokeMethod(method, argument), argument);
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
            // Reflection wraps whatever the handler throws, so the inner exception carries the
            // handler's own message; the outer one is the fallback when there is no inner.
            return Fail($"Error: {ex.InnerException?.Message ?? ex.Message}");
        }
        catch (Exception ex)
        {
            return Fail($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// True when <paramref name="method"/> can be invoked by the dispatcher:
    /// zero parameters, or a single <see cref="string"/> parameter.
    /// </summary>
    internal static bool IsInvokable(System.Reflection.MethodInfo method)
    {
        System.ArgumentNullException.ThrowIfNull(method);
        var parameters = method.GetParameters();
        return parameters.Length == 0
            || (parameters.Length == 1 && parameters[0].ParameterType == typeof(string));
    }

    private static object? InvokeMethod(System.Reflection.MethodInfo method, string? argument)
    {
        var parameters = method.GetParameters();

        // Checked before the single-string shape so a parameterless handler never receives an
        // argument, even when the caller supplied one.
        if (parameters.Length == 0)
            return method.Invoke(null, null);

        // A null argument becomes an empty string, so a single-string handler never sees null from
        // this path.
        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
            return method.Invoke(null, [argument ?? string.Empty]);

        // Other shapes get the argument positionally when there is one.
        if (!string.IsNullOrEmpty(argument))
            return method.Invoke(null, [argument]);

        // Reached for shapes IsInvokable rejects when no argument is given; Invoke then throws a
        // parameter-count mismatch, which the catch turns into a failed result.
        return method.Invoke(null, null);
    }

    /// <summary>
    /// Maps a handler's polymorphic return value onto <see
    /// cref="CommandResult"/>. Coerced CommandResult, bool, and anything else
    /// (stringified, success).
    /// </summary>
    internal static CommandResult Coerce(object? result, string? argument)
    {
        // Order matters: a handler returning CommandResult passes through untouched, a bool keeps
        // its value as Success, and a null result still counts as success with "Command executed".
        return result switch
        {
            CommandResult commandResult => commandResult,
            bool b => new CommandResult { Success = b, Message = argument },
            _ => new CommandResult { Success = true, Message = result?.ToString() ?? "Command executed" },
        };
    }

    private static CommandResult Fail(string message) =>
        new() { Success = false, Message = message };
}
