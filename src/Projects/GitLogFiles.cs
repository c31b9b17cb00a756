namespace TalroTix.Projects
{
    /// <summary>Which per-file listing a git log asks for: none, --name-status or --numstat.</summary>
    public enum GitLogFiles
    {
        None,
        NameStatus,
        Numstat
    }
}
