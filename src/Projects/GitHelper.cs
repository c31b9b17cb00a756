using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TalroTix.Projects;

public class GitResult
{
    /// <summary>
    /// True only when git exited with code 0.
    /// </summary>
    public bool Success { get; set; }
    public string Output { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// -1 means git never produced an exit code: validation was refused, the start failed, a
    /// timeout occurred or an exception was thrown.
    /// </summary>
    public int ExitCode { get; set; }
    /// <summary>
    /// When this is true, Output and OutputBytes are not set.
    /// </summary>
    public bool TimedOut { get; set; }
    // Set only by GitHelper.ReadBlob (no text decoding). All other results leave it null.
    public byte[] OutputBytes { get; set; }
}

/// <summary>
/// Immutable snapshot of which project we're operating on. Thread it through GitHelper calls
/// instead of mutating shared state.
/// </summary>
public readonly struct ProjectGitContext
{
    public string ProjectName { get; }
    public string WorkTree { get; }

    /// <summary>The project's detached git dir, as returned by <c>ProjectManager.GetGitStorePath</c>.</summary>
    public string GitDir { get; }

    public ProjectGitContext(string projectName, string workTree)
    {
        // GitDir comes only from the project name, so two contexts with the same name share one
        // store even if their work trees differ.
        ProjectName = projectName ?? throw new ArgumentNullException(nameof(projectName));
        WorkTree = workTree ?? throw new ArgumentNullException(nameof(workTree));
        GitDir = ProjectManager.GetGitStorePath(projectName);
    }
}

public static class GitHelper
{
    /// <summary>Read operations must finish within this window. Generous enough that a healthy
    /// repo always answers in milliseconds, tight enough that a wedged child (stale lock file,
    /// pager waiting for input) is killed and surfaces as a normal failed result instead of
    /// freezing the caller.</summary>
    internal const int ReadTimeoutMs = 10_000;

    /// <summary>Writes (commit, checkout, restore) get longer because they may trigger gc or a
    /// recursive working tree update on a large project.</summary>
    internal const int WriteTimeoutMs = 30_000;

    /// <summary>Clone/pull/push are network-bound: the slowest step, so the longest window.</summary>
    internal const int NetworkTimeoutMs = 60_000;

    /// <summary>The <c>git log</c> record layout: a record separator, then unit-separator-delimited
    /// fields in exactly this order — full SHA, short SHA, parents, author name, author email,
    /// strict ISO-8601 author date, subject. <c>%x1e</c>/<c>%x1f</c> are emitted as git escapes
    /// (decoded by git itself) rather than raw control bytes, because a process argument cannot
    /// carry such bytes.</summary>
    internal const string LogRecordFormat = "--format=%x1e%H%x1f%h%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%s";

    // Cache the git check result — git installation doesn't change during broker lifetime
    private static volatile bool gitInstalled = false;

    /// <summary>
    /// Refuses any interactive authentication inside SSH transports: BatchMode turns a password or
    /// key passphrase prompt into a failure. Plain SSH host-key verification is left alone so a
    /// managed <c>known_hosts</c> still works; credentials that cannot be supplied fail fast.
    /// </summary>
    internal const string NonInteractiveSshCommand = "ssh -o BatchMode=yes";

    public static bool IsGitInstalled()
    {
        // Only a positive answer is cached. After a failed probe git is checked again on every
        // call, so a git installed later is still found.
        if (gitInstalled) return true;

        var result = RunGitCommand(["--version"], null, ReadTimeoutMs);
        // This relies on the English "git version" prefix, which is why LC_ALL=C is forced for
        // every child process.
        var installed = result.Success && result.Output.Contains("git version");

        gitInstalled = installed;
        return installed;
    }

    /// <summary>True when the project already has a detached git store (its git dir holds a
    /// <c>HEAD</c> file). Used to decide whether git is usable for a project.</summary>
    public static bool HasProjectGitStore(string projectName)
    {
        if (string.IsNullOrEmpty(projectName)) return false;
        string gitDir = ProjectManager.GetGitStorePath(projectName);
        return File.Exists(Path.Combine(gitDir, "HEAD"));
    }

    public static GitResult Clone(string url, ProjectGitContext context, string branch = null)
    {
        // Both go through git verbatim as args; a control byte would throw ArgumentException
        // from ProcessStartInfo before the process even starts, which this layer's error
        // contract doesn't catch. A leading "-" in the URL would be parsed as a git option —
        // "--" below terminates option parsing so it is taken as the repository instead.
        if (!TryValidateGitUserString(url, nameof(url), out var refused)) return refused;
        if (!string.IsNullOrEmpty(branch) && !TryValidateGitUserString(branch, nameof(branch), out refused))
            return refused;

        // `clone --separate-git-dir` needs the store's parent directory to exist. The work tree is
        // created in advance so the target directory exists before the command runs.
        Directory.CreateDirectory(Path.GetDirectoryName(context.GitDir));
        Directory.CreateDirectory(context.WorkTree);

        // With --separate-git-dir the repository data goes to GitDir. The work tree receives only
        // a pointer, which is deleted after success.
        var args = new List<string> { "clone", $"--separate-git-dir={context.GitDir}" };
        if (!string.IsNullOrEmpty(branch))
        {
            args.Add("--branch");
            args.Add(branch);
        }
        // Everything after "--" is positional: first the repository URL, then the target
        // directory.
        args.Add("--");
        args.Add(url);
        args.Add(context.WorkTree);

        var result = RunGitCommand(args, null, NetworkTimeoutMs);
        // clone --separate-git-dir writes a `gitdir:` pointer file into {workTree}/.git. Every
        // later call names the store explicitly via --git-dir/--work-tree, so the pointer is
        // removed from the work tree.
        if (result.Success)
            RemoveWorkTreeGitPointer(context.WorkTree);
        return result;
    }

    /// <summary>Fresh mirror: empty store + empty work tree. The first commit brings the files,
    /// so staging/commit behaviour is identical to the one-shot path.</summary>
    public static GitResult Init(ProjectGitContext context)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(context.GitDir));
        Directory.CreateDirectory(context.WorkTree);
        var result = RunGitCommand(new[]
        {
            "init", $"--separate-git-dir={context.GitDir}", context.WorkTree
        }, null);
        if (result.Success)
            RemoveWorkTreeGitPointer(context.WorkTree);
        return result;
    }

    /// <summary>
    /// Converts a project created by an older release (inline git in the work tree) to the
    /// detached layout. No-op once the store exists. The hasStore guard is load-bearing: a
    /// project whose own source tree contains a <c>.git</c> directory must not be touched.
    /// </summary>
    public static void MigrateInlineGitIfPresent(ProjectGitContext context)
    {
        // The store check comes first. Once a detached store exists, an inline .git in the work
        // tree belongs to the project's own content and is left alone.
        if (HasProjectGitStore(context.ProjectName)) return;
        string inline = Path.Combine(context.WorkTree, ".git");
        if (!Directory.Exists(inline)) return;

        Directory.CreateDirectory(Path.GetDirectoryName(context.GitDir));
        // Moves the directory as is; no content or ref changes.
        Directory.Move(inline, context.GitDir);
        RemoveWorkTreeGitPointer(context.WorkTree);
    }

    public static GitResult Checkout(ProjectGitContext context, string refSpec)
    {
        // Rejected before the "--" separator: an option-shaped value would be mis-parsed as an
        // option (e.g. "-q" → "checkout -q --") instead of being git's documented
        // "did not match a valid ref" path.
        if (!TryValidateGitRef(refSpec, nameof(refSpec), out var refused)) return refused;
        // The trailing "--" makes git read refSpec as a revision and never as a path, even when a
        // file has the same name.
        return RunGitCommand(new[] { "checkout", refSpec, "--" }, context);
    }

    /// <summary>
    /// Fast-forward-only update of the current branch from its upstream: <c>git pull --ff-only</c>.
    /// A non-fast-forward (diverged local history) is a failure, not something silently merged.
    /// </summary>
    public static GitResult Pull(ProjectGitContext context) =>
        RunGitCommand(new[] { "pull", "--ff-only" }, context, NetworkTimeoutMs);

    public static GitResult ResolveCommit(ProjectGitContext context, string refSpec)
    {
        if (!TryValidateGitRef(refSpec, nameof(refSpec), out var refused)) return refused;

        // ^{commit} peels tags down to their commit and fails for a tree or a blob. --verify
        // --quiet makes an unknown ref give a non-zero exit with empty output, with no error text
        // to parse.
        return RunGitCommand(
            new[] { "rev-parse", "--verify", "--quiet", "--end-of-options", $"{refSpec}^{{commit}}" },
            context,
            ReadTimeoutMs);
    }

    /// <summary>Branch oid/state plus changed paths: "# branch.*" headers followed by
    /// NUL-terminated porcelain v2 records in one call. Untracked directories are recursed so
    /// every file is addressable.</summary>
    public static GitResult StatusV2(ProjectGitContext context) =>
        RunGitCommand(
            new[] { "status", "--porcelain=v2", "-z", "--branch", "--untracked-files=all" },
            context,
            ReadTimeoutMs);

    /// <summary>
    /// History records from <paramref name="refSpec"/> (default HEAD), newest first, in chunks:
    /// skip/max-count keep responses bounded on large histories. <paramref name="path"/> limits
    /// the walk ("--" then pathspec) — the only ambiguity-free way to name a path whose value is
    /// itself option-shaped.
    /// </summary>
    public static GitResult Log(
        ProjectGitContext context,
        string refSpec,
        int skip,
        int maxCount,
        string path = null,
        GitLogFiles files = GitLogFiles.None)
    {
        // A null refSpec is allowed and means HEAD. An empty string is not null, so it goes
        // through validation and is refused.
        if (refSpec != null && !TryValidateGitRef(refSpec, nameof(refSpec), out var refused))
            return refused;

        // Paging example: skip=50 with maxCount=50 returns commits 51 to 100, counted from refSpec
        // with newest first.
        var args = new List<string>
        {
            "log",
            "-z",
            LogRecordFormat,
            $"--skip={skip}",
            $"--max-count={maxCount}",
        };
        if (files == GitLogFiles.NameStatus)
            args.Add("--name-status");
        else if (files == GitLogFiles.Numstat)
            args.Add("--numstat");
        // --end-of-options (git 2.24+): both positionals below are client-settable and would
        // otherwise be mis-parsed as flags (e.g. refSpec "--all" walks every ref; path "--all"
        // opens the pathspec block). "--end-of-options" pins them to positional roles.
        args.Add("--end-of-options");
        args.Add(refSpec ?? "HEAD");
        if (!string.IsNullOrEmpty(path))
        {
            // The pathspec follows "--" so git never tries to read it as a revision.
            args.Add("--");
            args.Add(path);
        }
        return RunGitCommand(args, context, ReadTimeoutMs);
    }

    /// <summary>
    /// Blob size in bytes via <c>cat-file -s</c>. <paramref name="path"/> is interpolated into
    /// the "{commit}:{path}" argument, placed after <c>--end-of-options</c>. The answer comes from
    /// the git object database header — metadata only, the content is never loaded. LFS pointer
    /// entries report the pointer file's size.
    /// </summary>
    public static GitResult BlobSize(ProjectGitContext context, string commitSha, string path) =>
        RunGitCommand(
            new[] { "cat-file", "-s", "--end-of-options", $"{commitSha}:{path}" },
            context,
            ReadTimeoutMs);

    /// <summary>
    /// Loads a committed entry's bytes. Runs with the shared read timeout. Read
    /// <c>OutputBytes</c>, not <c>Output</c> — the process <b>stdout</b> is captured as raw bytes
    /// (no transcoding of arbitrary content), while stderr stays UTF-8 text on <c>Error</c>.
    /// </summary>
    public static GitResult ReadBlob(ProjectGitContext context, string commitSha, string path) =>
        RunGitCommand(
            // path sits after "--end-of-options", so an option-shaped value stays positional.
            new[] { "cat-file", "blob", "--end-of-options", $"{commitSha}:{path}" },
            context,
            ReadTimeoutMs,
            binaryOutput: true);

    /// <summary>
    /// <c>git restore --source={commit} --staged --worktree -- .</c>: rewrites the work tree
    /// AND the index to the listed tree, leaving HEAD untouched. Tracked files become identical
    /// to the source; files absent from the source become untracked (kept). Combined
    /// restore+commit implement checkpoint restore as a NEW commit — history is never rewritten
    /// on the revert path. WriteTimeoutMs: may recursively update the whole work tree on a
    /// large project.
    /// </summary>
    public static GitResult RestoreTree(ProjectGitContext context, string commitSha) =>
        RunGitCommand(
            new[] { "restore", $"--source={commitSha}", "--staged", "--worktree", "--", "." },
            context);

    /// <summary>
    /// Rewrites the work tree AND the index back to the committed HEAD tree
    /// (<c>git restore --source=HEAD --staged --worktree -- .</c>), discarding unsaved edits.
    /// HEAD is never rewritten — no new commit is created. Untracked files are untouched by
    /// <c>restore</c>.
    /// </summary>
    public static GitResult ResetTreeToHead(ProjectGitContext context) =>
        RunGitCommand(
            new[] { "restore", "--source=HEAD", "--staged", "--worktree", "--", "." },
            context);

    public static GitResult Add(ProjectGitContext context, string filePath)
    {
        // Rejected before being handed to git: a control byte throws ArgumentException from
        // ProcessStartInfo before the process starts.
        if (!TryValidateGitUserString(filePath, nameof(filePath), out var refused)) return refused;
        return RunGitCommand(new[] { "add", "--", filePath }, context, WriteTimeoutMs);
    }

    public static GitResult AddAll(ProjectGitContext context) =>
        RunGitCommand(new[] { "add", "-A" }, context, WriteTimeoutMs);

    public static GitResult Commit(ProjectGitContext context, string message, string author = null)
    {
        // Runs before RunGitCommand on purpose: an empty message is refused up front, and a
        // control byte would be handed straight to ProcessStartInfo as the "-m" value and
        // throw past this layer's contract.
        if (!TryValidateGitUserString(message, nameof(message), out var refused)) return refused;

        var args = new List<string> { "commit", "-m", message };
        if (!string.IsNullOrEmpty(author))
            args.Add($"--author={author}");

        return RunGitCommand(args, context, WriteTimeoutMs);
    }

    /// <summary>
    /// Safe <c>--author=</c> value for a human identity, or null when the text cannot be trusted
    /// (control bytes, '&lt;' or '&gt;') or consists only of punctuation and spaces. The mailbox
    /// is derived from the name itself — every character other than an ASCII letter, digit,
    /// '-', '.' or '_' becomes '-' — so a raw email claim is never written onto a commit.
    /// </summary>
    internal static string CommitAuthor(string user)
    {
        string normalized = user?.Trim();
        // '<' and '>' are refused because they would end or open the "Name <mail>" form inside
        // --author. Control bytes are refused because ProcessStartInfo would throw on them.
        if (string.IsNullOrEmpty(normalized) || normalized.Any(c => char.IsControl(c) || c is '<' or '>'))
            return null;
        // safe is used only to check for emptiness. A name made only of IdentCrud characters, such
        // as "..." or "' ,", is refused with null. Otherwise the full normalized name is kept.
        string safe = normalized.Trim(IdentCrud);
        if (safe.Length == 0) return null;
        // The mailbox part is built from the untrimmed normalized name, not from safe. Example:
        // "Ana Lee" gives "Ana Lee <Ana-Lee@broker>", and "o'Neil" gives "o'Neil <o-Neil@broker>".
        string local = new string(normalized.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray());
        return normalized + " <" + local + "@broker>";
    }

    public static GitResult GetCurrentBranch(ProjectGitContext context) =>
        RunGitCommand(new[] { "branch", "--show-current" }, context, ReadTimeoutMs);

    public static GitResult Status(ProjectGitContext context) =>
        RunGitCommand(new[] { "status", "--porcelain" }, context, ReadTimeoutMs);

    public static GitResult Log(ProjectGitContext context, int count = 10) =>
        RunGitCommand(new[] { "log", "--oneline", "-n", count.ToString() }, context, ReadTimeoutMs);

    public static GitResult GetHeadCommit(ProjectGitContext context) =>
        RunGitCommand(new[] { "rev-parse", "--short", "HEAD" }, context, ReadTimeoutMs);

    public static GitResult GetHeadMessage(ProjectGitContext context) =>
        RunGitCommand(new[] { "log", "-1", "--format=%s" }, context, ReadTimeoutMs);

    public static GitResult Push(ProjectGitContext context) =>
        RunGitCommand(new[] { "push" }, context, NetworkTimeoutMs);

    /// <summary>
    /// Ensures a git user + email are set in the project's git store so a fresh
    /// detached-git-dir always has a working identity even on systems without a globally
    /// configured one.
    /// </summary>
    public static void EnsureGitUserConfig(ProjectGitContext context)
    {
        var nameResult = RunGitCommand(new[] { "config", "user.name" }, context, ReadTimeoutMs);
        // A failed read counts as unset, because `git config` exits non-zero for a missing key.
        if (!nameResult.Success || string.IsNullOrWhiteSpace(nameResult.Output))
        {
            // The identity is written without --global, so it goes into this project's store only.
            RunGitCommand(new[] { "config", "user.name", "Calrorel Broker" }, context);
        }

        var emailResult = RunGitCommand(new[] { "config", "user.email" }, context, ReadTimeoutMs);
        if (!emailResult.Success || string.IsNullOrWhiteSpace(emailResult.Output))
        {
            RunGitCommand(new[] { "config", "user.email", "broker@calrorel.org" }, context);
        }
    }

    /// <summary>
    /// Stages all changes then commits.
    /// Returns a successful "Nothing to commit." result if there are no changes to commit.
    /// </summary>
    public static GitResult StageAndCommit(ProjectGitContext context, string message, string author = null)
    {
        // Ensure git user is configured before committing (needed for fresh
        // detached-git-dirs that have no ~/.gitconfig in their environment).
        EnsureGitUserConfig(context);

        // Stage everything first
        var addResult = AddAll(context);
        if (!addResult.Success) return addResult;

        // Check if there is actually something to commit
        var statusResult = Status(context);
        // Only a successful, empty porcelain status counts as "nothing to commit". If the status
        // call fails, the code goes on to Commit and returns that commit's real result.
        if (statusResult.Success && string.IsNullOrWhiteSpace(statusResult.Output))
        {
            // Nothing changed — return a graceful success
            return new GitResult { Success = true, Output = "Nothing to commit.", ExitCode = 0 };
        }

        return Commit(context, message, author);
    }

    /// <summary>
    /// Sets up git for a fresh project: configures user identity, stages all files and commits
    /// them. The result is the commit's result.
    /// </summary>
    public static GitResult InitialCommit(ProjectGitContext context)
    {
        // Ensure user config is in place first
        EnsureGitUserConfig(context);

        // The staging result is not checked here. The result of the commit that follows is what
        // InitialCommit returns.
        AddAll(context);

        return Commit(context, "Initial project commit");
    }

    /// <summary>
    /// Path to the git executable to launch. Resolves against the install prefix (the explicit
    /// argument, else the INSTALL_DIR env var, else the broker's own base directory) so a bundled
    /// git under <c>bin</c> is used where PATH has none. Falls back to a bare "git" so a
    /// deployment that has git on PATH is unchanged.
    /// </summary>
    internal static string ResolveGitFileName(string installPrefix = null)
    {
        string prefix = ResolveInstallPrefix(installPrefix);
        // A null prefix happens only when no argument, no INSTALL_DIR and no base directory are
        // available.
        if (prefix == null)
            return "git";

        string candidate = Path.Combine(prefix, "bin", GitExecutableName);
        // The bundled binary is used only if the file actually exists under bin. Otherwise the
        // bare name is resolved through PATH.
        return File.Exists(candidate) ? candidate : "git";
    }

    /// <summary>
    /// Points Git at the bundled helper-program tree and its dependency libraries. A Git installed
    /// where these defaults are valid would see no relevant environment change; the private tree
    /// makes a minimal prefix whose PATH has no /usr/lib/git-core independent of host Git.
    /// </summary>
    internal static void ApplyBundledGitLayout(ProcessStartInfo psi, string installPrefix = null)
    {
        ArgumentNullException.ThrowIfNull(psi);

        string prefix = ResolveInstallPrefix(installPrefix);
        if (string.IsNullOrEmpty(prefix))
            return;

        string executable = Path.Combine(prefix, "bin", GitExecutableName);
        // Each override below is applied only when its file or directory exists. A partial bundle
        // changes only the parts it provides.
        if (File.Exists(executable))
            psi.FileName = executable;

        string execPath = Path.Combine(prefix, "lib", "git-core");
        if (Directory.Exists(execPath))
            psi.Environment["GIT_EXEC_PATH"] = execPath;

        string templateDir = Path.Combine(prefix, "share", "git-core", "templates");
        if (Directory.Exists(templateDir))
            psi.Environment["GIT_TEMPLATE_DIR"] = templateDir;

        string systemConfig = Path.Combine(prefix, "share", "git-core", "system.gitconfig");
        if (File.Exists(systemConfig))
            psi.Environment["GIT_CONFIG_SYSTEM"] = systemConfig;

        // Git may execute several helper programs, so prepending is a sufficient and reversible
        // dependency-search mechanism; there is no need to rewrite the main git binary.
        string dependencyLibraries = Path.Combine(prefix, "lib", "git-deps");
        if (!Directory.Exists(dependencyLibraries))
            return;

        psi.Environment.TryGetValue("LD_LIBRARY_PATH", out var existing);
        // The bundled libraries are placed in front of any existing value. Example: an existing
        // "/opt/x" becomes "{prefix}/lib/git-deps:/opt/x" on Linux.
        psi.Environment["LD_LIBRARY_PATH"] = string.IsNullOrEmpty(existing)
            ? dependencyLibraries
            : dependencyLibraries + Path.PathSeparator + existing;
    }

    private static string GitExecutableName =>
        OperatingSystem.IsWindows() ? "git.exe" : "git";

    private static string ResolveInstallPrefix(string installPrefix)
    {
        if (!string.IsNullOrEmpty(installPrefix))
            return installPrefix;

        string fromEnv = Environment.GetEnvironmentVariable("INSTALL_DIR");
        if (!string.IsNullOrEmpty(fromEnv))
            return fromEnv;

        // Deployed broker: the tree it was installed from. Lets a service launch work
        // without INSTALL_DIR ever being set.
        string brokerDir = AppContext.BaseDirectory;
        // Trailing separators are removed so the prefix matches explicit and environment-supplied
        // values in the Path.Combine calls above.
        return string.IsNullOrEmpty(brokerDir)
            ? null
            : brokerDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Removes the <c>.git</c> entry this layer just created at a work-tree root. Idempotent and
    /// failure-tolerant: on a read-only tree or with no rights on a parent the pointer stays,
    /// so this must never throw into the success path.
    /// </summary>
    internal static void RemoveWorkTreeGitPointer(string workTree)
    {
        string pointer = Path.Combine(workTree, ".git");
        try
        {
            // .git may be a pointer file (after clone or init) or a directory (after a partial
            // migration). Both forms are handled.
            if (File.Exists(pointer))
                File.Delete(pointer);
            else if (Directory.Exists(pointer))
                Directory.Delete(pointer, recursive: true);
        }
        catch
        {
            // Best effort only — leaving the pointer cannot affect any operation that
            // already succeeded.
        }
    }

    /// <summary>
    /// Rejects strings that are not usable as a single ref at this layer: beyond the control-byte
    /// check, a leading "-" would be parsed as a git option, and whitespace has no place in a
    /// refname. These bound even client-supplied payload values before they reach argv.
    /// </summary>
    internal static bool TryValidateGitRef(string value, string paramName, out GitResult errorResult)
    {
        errorResult = null;
        if (!TryValidateGitUserString(value, paramName, out errorResult)) return false;
        // Whitespace anywhere, not only at the ends, is refused. "main " and "a b" both fail.
        if (value.StartsWith('-') || value.Any(char.IsWhiteSpace))
        {
            errorResult = ValidationFailure($"Invalid {paramName} '{value}'.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rejects empty values and the bytes that make ProcessStartInfo throw (control characters —
    /// NUL or CR in particular). This is deliberately not a revision-syntax refusal: "..",
    /// ":", "@{" and the rest are valid in a git refspec (git's DWIM resolution) and in a
    /// screen label, so this layer must not second-guess them.
    /// </summary>
    internal static bool TryValidateGitUserString(string value, string paramName, out GitResult errorResult)
    {
        errorResult = null;
        if (string.IsNullOrEmpty(value))
        {
            errorResult = ValidationFailure($"{paramName} cannot be empty.");
            return false;
        }
        // char.IsControl also covers tab and newline, so a commit message with several lines is
        // refused here.
        foreach (char c in value)
        {
            if (char.IsControl(c))
            {
                errorResult = ValidationFailure($"Invalid control character in {paramName}.");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// ExitCode -1 marks a failure that happened before git ran, the same value used for a failed
    /// start, a timeout or an exception.
    /// </summary>
    private static GitResult ValidationFailure(string message) => new()
    {
        Success = false,
        Error = message,
        ExitCode = -1,
    };

    private static GitResult RunGitCommand(IReadOnlyList<string> arguments, ProjectGitContext? context)
        => RunGitCommand(arguments, context, WriteTimeoutMs);

    private static GitResult RunGitCommand(
        IReadOnlyList<string> arguments,
        ProjectGitContext? context,
        int timeoutMs,
        bool binaryOutput = false)
    {
        GitResult result = new();
        string workingDir = null;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ResolveGitFileName(),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = binaryOutput ? null : Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true
            };
            // Bundled layout is applied before the non-interactive prompt defaults so a caller
            // that already configured GIT_SSH remains authoritative.
            ApplyBundledGitLayout(psi);
            // For remote commands this starts a second git process before the real one (see
            // IsSshCommandConfigured), with its own read timeout.
            ApplyNonInteractiveEnvironment(psi, IsSshCommandConfigured(arguments, context));

            if (context is { } ctx)
            {
                // The --git-dir and --work-tree options must come before the subcommand, because
                // git only accepts them as global options. That is why they are added before
                // arguments.
                psi.ArgumentList.Add("--git-dir");
                psi.ArgumentList.Add(ctx.GitDir);
                psi.ArgumentList.Add("--work-tree");
                psi.ArgumentList.Add(ctx.WorkTree);
                // The broker's own directory must never act as cwd. Some callers pass
                // pathspecs (restore, add) which git resolves relative to cwd.
                workingDir = ctx.WorkTree;
            }

            foreach (var argument in arguments)
                psi.ArgumentList.Add(argument);

            // Run in the work tree only when it exists: Process.Start fails on a missing cwd.
            if (!string.IsNullOrEmpty(workingDir) && Directory.Exists(workingDir))
                psi.WorkingDirectory = workingDir;

            using var process = Process.Start(psi);
            // Process.Start can return null without throwing. That case is reported with the same
            // ExitCode -1 shape as other failures that happen before git runs.
            if (process == null)
            {
                result.Success = false;
                result.Error = "Failed to start git process.";
                result.ExitCode = -1;
                return result;
            }

            // No writes are ever intended, but close stdin anyway as belt and braces against any
            // path that still tried to read it (see the non-interactive env vars above).
            process.StandardInput.Close();

            // Capture both streams asynchronously BEFORE waiting: a git command that writes more
            // than the OS pipe buffer (~64 KiB) to either stream would otherwise block inside
            // the child's write syscall while the parent is still in WaitForExit — a deadlock
            // with no outcome.
            var stdoutStream = binaryOutput ? new MemoryStream() : null;
            var stdoutCopy = binaryOutput
                ? process.StandardOutput.BaseStream.CopyToAsync(stdoutStream)
                : Task.CompletedTask;
            var stdoutTask = binaryOutput ? null : process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // Nothing reads stdin, but a prompt can still be waiting on a terminal we don't see
            // (e.g. an invocation that somehow ignored BatchMode=yes) — so a bounded wait plus
            // kill is the backstop that keeps a git call from ever hanging indefinitely.
            if (!process.WaitForExit(timeoutMs))
            {
                // Killing the whole tree also ends helpers such as ssh or a credential program
                // that git spawned. A kill on an already exited process throws, and that exception
                // is swallowed.
                try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
                // arguments holds only the subcommand and its own flags, because --git-dir and
                // --work-tree go straight into psi.ArgumentList. The first non-dash entry is
                // therefore the verb, e.g. "log" or "push". Example: NetworkTimeoutMs 60000 gives
                // "timed out after 60 seconds".
                string verb = arguments.FirstOrDefault(a => !a.StartsWith('-')) ?? "command";
                result.Success = false;
                result.TimedOut = true;
                result.Error = $"Git {verb} timed out after {timeoutMs / 1000} seconds.";
                result.ExitCode = -1;
                return result;
            }

            // The parameterless wait also lets redirected stdout/stderr drain fully.
            // Binary output (`cat-file blob`) reads the raw stream into bytes — no text
            // decoding step, so arbitrary blob content round-trips and OutputBytes is the
            // one true result. stderr stays textual (UTF-8 to the caller's Error).
            process.WaitForExit();
            // In text mode stdoutCopy is the already completed Task.CompletedTask, so this wait
            // only has an effect for binary output.
            stdoutCopy.GetAwaiter().GetResult();
            if (binaryOutput)
            {
                result.OutputBytes = stdoutStream.ToArray();
                // Output is set to an empty string rather than left null, so callers that read
                // Output on a blob result get an empty string instead of a null reference.
                result.Output = string.Empty;
            }
            else
                result.Output = stdoutTask.GetAwaiter().GetResult();
            result.Error = stderrTask.GetAwaiter().GetResult();
            result.ExitCode = process.ExitCode;
            result.Success = process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // Any exception, including ArgumentException from ProcessStartInfo, is turned into a
            // failed result. RunGitCommand therefore never throws to its callers.
            result.Success = false;
            result.Error = "Git command failed: " + ex.Message;
            result.ExitCode = -1;
        }

        return result;
    }

    /// <summary>
    /// Applies the shared non-interactive environment to a git process start.
    /// Exposed internal so a unit test can assert the exact vars without spawning
    /// a process that would genuinely try to prompt.
    /// </summary>
    internal static void ApplyNonInteractiveEnvironment(ProcessStartInfo psi, bool sshCommandConfigured = false)
    {
        ArgumentNullException.ThrowIfNull(psi);

        // GIT_TERMINAL_PROMPT=0 makes git fail instead of asking for HTTPS credentials.
        // GCM_INTERACTIVE=never does the same for Git Credential Manager.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        psi.Environment["GCM_INTERACTIVE"] = "never";
        // Force machine-stable (English, untranslated) git output for every child, whatever
        // locale the broker service inherits. LC_ALL overrides any LANG.
        psi.Environment["LC_ALL"] = "C";
        // SSH transports (the common git@host: remote form) prompt INSIDE ssh, below the
        // GIT_TERMINAL_PROMPT layer above: BatchMode turns any prompt into a failure. A caller
        // that supplies its own GIT_SSH_COMMAND, GIT_SSH or core.sshCommand opts out — forcing
        // these options would override its known_hosts or identity management.
        if (!sshCommandConfigured
            && string.IsNullOrEmpty(psi.Environment.TryGetValue("GIT_SSH_COMMAND", out var sshCmd) ? sshCmd : null)
            && string.IsNullOrEmpty(psi.Environment.TryGetValue("GIT_SSH", out var sshProg) ? sshProg : null))
        {
            psi.Environment["GIT_SSH_COMMAND"] = NonInteractiveSshCommand;
        }
    }

    /// <summary>
    /// Characters trimmed only from the ends of a name to test whether anything meaningful is left.
    /// They are never removed from the author text itself.
    /// </summary>
    private static readonly char[] IdentCrud = { '.', ',', ':', ';', '<', '>', '"', '\\', '\'', ' ' };

    /// <summary>
    /// Matched against arguments[0] with ordinal comparison, so only the exact lowercase subcommand
    /// in first position counts as remote.
    /// </summary>
    private static readonly HashSet<string> RemoteCommands = new(StringComparer.Ordinal)
    {
        "clone", "fetch", "pull", "push", "ls-remote"
    };

    /// <summary>
    /// True when a remote command will use an SSH command the caller configured itself
    /// (which must not be overridden): an explicit <c>core.sshCommand</c>. The
    /// GIT_SSH_COMMAND/GIT_SSH env layer is checked separately.
    /// </summary>
    private static bool IsSshCommandConfigured(
        IReadOnlyList<string> arguments, ProjectGitContext? context)
    {
        // Only remote commands pay for the extra config probe. Local commands never reach a
        // transport, so the SSH default cannot matter to them.
        if (arguments.Count == 0 || !RemoteCommands.Contains(arguments[0]))
            return false;
        // clone has no project context yet: global config is the only layer that matters.
        var probe = arguments[0] == "clone" ? (ProjectGitContext?)null : context;
        // This probe is itself a git call, but "config" is not in RemoteCommands, so the nested
        // RunGitCommand returns false at the first check and the recursion stops after one level.
        // Adding "config" to that set would make every remote command recurse without end.
        var result = RunGitCommand(
            new[] { "config", "--get", "core.sshCommand" }, probe, ReadTimeoutMs);
        // `git config --get` exits non-zero when the key is unset, so an unset key and a failed
        // probe both count as "not configured". A value of only whitespace also counts as unset.
        return result.Success && !string.IsNullOrWhiteSpace(result.Output);
    }
}

// ---------------------------------------------------------------------
// History / metadata records
// ---------------------------------------------------------------------

public sealed class GitCommitRecord
{
    public string Sha { get; set; } = string.Empty;
    public string Short { get; set; } = string.Empty;
    public string[] Parents { get; set; } = Array.Empty<string>();
    public string Author { get; set; } = string.Empty;
    public string AuthorEmail { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    /// <summary>
    /// Null unless the log was asked for name-status or numstat output.
    /// </summary>
    public List<GitFileChange> Files { get; set; }
}

public sealed class GitFileChange
{
    public string Path { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string OldPath { get; set; }
    /// <summary>Lines added (numstat) — null for binary content and for every name-status-only caller.</summary>
    public int? Additions { get; set; }
    /// <summary>Lines deleted (numstat) — null for binary content and for every name-status-only caller.</summary>
    public int? Deletions { get; set; }
}

/// <summary>One path record from <c>git status --porcelain=v2 -z</c>.</summary>
public sealed class GitWorktreeEntry
{
    public string Path { get; set; } = string.Empty;
    /// <summary>Index state letter; "." when unchanged (porcelain v2 vocabulary).</summary>
    public string Index { get; set; } = " ";
    /// <summary>Worktree state letter; "." when unchanged.</summary>
    public string Worktree { get; set; } = " ";
    /// <summary>Immediate pre-rename path, present only for rename/copy records.</summary>
    public string RenamedFrom { get; set; }
}

public sealed class GitStatusSnapshot
{
    public List<GitWorktreeEntry> Entries { get; } = new();
    public string Oid { get; set; }
    public string Branch { get; set; }
    public bool Detached { get; set; }
    public string Upstream { get; set; }
    /// <summary>
    /// Ahead and Behind stay 0 when there is no upstream.
    /// </summary>
    public int Ahead { get; set; }
    public int Behind { get; set; }
}
