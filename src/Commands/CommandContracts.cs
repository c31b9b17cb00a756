/*
 * Holds fixed string error codes for route, Git and file-size failures, and a flags enum of the
 * surfaces a command is offered on.
 */
namespace TalroTix.Commands;

public static class CommandErrorCodes
{
    public const string RouteInitFailed = "ROUTE_INIT_FAILED";
    public const string RouteActionLimitExceeded = "ROUTE_ACTION_LIMIT_EXCEEDED";
    public const string GitTimeout = "GIT_TIMEOUT";
    public const string GitAuthRequired = "GIT_AUTH_REQUIRED";
    public const string GitConflict = "GIT_CONFLICT";
    public const string GitDirtyWorktree = "GIT_DIRTY_WORKTREE";
    public const string GitNotARepo = "GIT_NOT_A_REPO";
    public const string GitNotInstalled = "GIT_NOT_INSTALLED";
    public const string GitBadRef = "GIT_BAD_REF";
    public const string GitDetachedHead = "GIT_DETACHED_HEAD";
    public const string GitNoUpstream = "GIT_NO_UPSTREAM";
    public const string GitPathNotFound = "GIT_PATH_NOT_FOUND";
    public const string FileTooLarge = "FILE_TOO_LARGE";
}

[Flags]
public enum CommandSurfaces
{
    None = 0,
    Cli = 1,
    Mcp = 2,
    Agent = 4,
    /// <summary>
    /// All is 7, the union of Cli, Mcp and Agent (1 + 2 + 4), so a new surface flag also needs
    /// adding here.
    /// </summary>
    All = 7,
}
