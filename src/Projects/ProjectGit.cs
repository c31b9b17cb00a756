using System;
using TalroTix.Commands;
using TalroTix.Models;

namespace TalroTix.Projects
{
    /// <summary>
    /// A project's identity in git terms: which folder is the work tree and where the git store lives.
    /// </summary>
    public readonly struct ProjectGitContext
    {
        public string ProjectName { get; }
        public string WorkTree { get; }
        public string GitDir { get; }

        public ProjectGitContext(string projectName, string workTree)
        {
            // Both arguments are required; a null throws here, so a constructed context never
            // holds a null name or work tree.
            ProjectName = projectName ?? throw new ArgumentNullException(nameof(projectName));
            WorkTree = workTree ?? throw new ArgumentNullException(nameof(workTree));
            // GitDir is derived from the project name alone, so two contexts with the same name
            // share one git store whatever their work trees.
            GitDir = ProjectManager.GetGitStorePath(projectName);
        }
    }

    /// <summary>
    /// Outcome of one git invocation.
    /// </summary>
    public class GitResult
    {
        public bool Success { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Kept alongside Success so callers can tell which non-zero code a failed invocation
        /// returned.
        /// </summary>
        public int ExitCode { get; set; }
    }

}
