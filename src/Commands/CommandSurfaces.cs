using System;

namespace TalroTix.Commands;

/// <summary>
/// The surfaces a command noun is exposed on. <see cref="All"/> = Cli | Mcp | Agent.
/// </summary>
[Flags]
public enum CommandSurfaces
{
    /// <summary>
    /// Flags: a noun may sit on several surfaces at once, and None hides it everywhere.
    /// </summary>
    None = 0,
    Cli = 1 << 0,
    Mcp = 1 << 1,
    Agent = 1 << 2,
    All = Cli | Mcp | Agent,
}
