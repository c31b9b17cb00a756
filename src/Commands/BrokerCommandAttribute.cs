using System;
using TalroTix.Rules;

namespace TalroTix.Commands;

/// <summary>
/// Marks a <c>CLICommands</c> <c>[Option]</c> property as a broker command: its name, the permission it
/// requires and the static handler method the dispatcher invokes. <see cref="BrokerCommandRegistry"/>
/// projects each marked option into a <see cref="BrokerCommandDescriptor"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class BrokerCommandAttribute : Attribute
{
    public BrokerCommandAttribute(string commandName, OperationType requiredPermission, Type handler, string method)
    {
        CommandName = commandName;
        RequiredPermission = requiredPermission;
        Handler = handler;
        Method = method;
    }

    public string CommandName { get; }
    public OperationType RequiredPermission { get; }
    public Type Handler { get; }
    public string Method { get; }

    /// <summary>The surfaces the command reaches; every surface unless narrowed.</summary>
    public CommandSurfaces Surfaces { get; set; } = CommandSurfaces.All;

    /// <summary>Why the command is left off a surface; required when <see cref="Surfaces"/> is not All.</summary>
    public string? ExclusionReason { get; set; }

    /// <summary>A command changes state unless it says otherwise.</summary>
    public bool MutatesState { get; set; } = true;

    /// <summary>False when the handler is called directly rather than through the dispatcher.</summary>
    public bool Dispatched { get; set; } = true;
}
