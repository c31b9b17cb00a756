/*
 * Turns NUL-delimited git status output in porcelain v2 form into a GitStatusSnapshot, writes that
 * snapshot back out as two-letter porcelain v1 lines, and splits git log output built with custom
 * record and unit separators into GitCommitRecord lists. ParseStatus sends "# " header lines to
 * ParseBranchHeader and entry lines to AddEntry, which converts v2 status letters through
 * V1Letter. ParseLog reads each commit's metadata and, when asked, its file list through
 * ParseNameStatus or ParseNumstat. MergeNumstat then joins two ParseLog results by commit hash and
 * path, copying line counts onto the name-status entries, so both lists must be parsed first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TalroTix.Projects
{
    public static class GitOutputParser
    {
        /// <summary>
        /// RecordSeparator divides the log output into commits and UnitSeparator divides each
        /// commit's metadata fields.
        /// </summary>
        private const char RecordSeparator = '\u001E';
        private const char UnitSeparator = '\u001F';

        /// <summary>
        /// Null or empty input returns the freshly constructed snapshot with nothing parsed into
        /// it.
        /// </summary>
        public static GitStatusSnapshot ParseStatus(string raw)
        {
            GitStatusSnapshot snapshot = new GitStatusSnapshot();
            if (string.IsNullOrEmpty(raw))
                return snapshot;

            string[] lines = raw.Split('\0');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Skips fragments under two characters, which includes the empty piece after a
                // trailing NUL.
                if (line.Length < 2) continue;

                if (line.StartsWith("# ", StringComparison.Ordinal))
                {
                    ParseBranchHeader(line, snapshot);
                    continue;
                }

                switch (line[0])
                {
                    case '1':
                        // The '1', '2' and 'u' record kinds take nine, ten and eleven
                        // space-separated fields, with the path always last.
                        AddEntry(snapshot, line, 9, null);
                        break;
                    case '2':
                        // A '2' record's original path arrives as the next NUL-separated piece;
                        // pre-incrementing i consumes it so the loop does not parse it as a
                        // record. At the end of input renamedFrom stays null.
                        string renamedFrom = i + 1 < lines.Length ? lines[++i] : null;
                        AddEntry(snapshot, line, 10, renamedFrom);
                        break;
                    case 'u':
                        AddEntry(snapshot, line, 11, null);
                        break;
                    case '?':
                        // Untracked entries carry no status fields; the path follows the "? "
                        // prefix, and both columns are set to "?" so ToPorcelainV1 prints "??".
                        snapshot.Entries.Add(new GitWorktreeEntry { Path = line.Substring(2), Index = "?", Worktree = "?" });
                        break;
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Entries are joined by '\n' with no trailing newline. Example: Index "R", Worktree " ",
        /// RenamedFrom "a.txt", Path "b.txt" gives "R  a.txt -&gt; b.txt".
        /// </summary>
        public static string ToPorcelainV1(GitStatusSnapshot snapshot)
        {
            StringBuilder builder = new StringBuilder();
            foreach (GitWorktreeEntry entry in snapshot.Entries)
            {
                if (builder.Length > 0)
                    builder.Append('\n');
                builder.Append(entry.Index).Append(entry.Worktree).Append(' ');
                if (entry.RenamedFrom != null)
                    builder.Append(entry.RenamedFrom).Append(" -> ");
                builder.Append(entry.Path);
            }
            return builder.ToString();
        }

        public static List<GitCommitRecord> ParseLog(string raw, GitLogFiles files = GitLogFiles.None)
        {
            List<GitCommitRecord> records = new List<GitCommitRecord>();
            if (string.IsNullOrEmpty(raw))
                return records;

            // Empty segments, such as the one before a leading separator, are skipped.
            string[] segments = raw.Split(RecordSeparator);
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                if (segment.Length == 0)
                    continue;

                // Metadata runs up to the first NUL; anything after it is the commit's file list.
                int nul = segment.IndexOf('\0');
                string metadata = nul < 0 ? segment : segment.Substring(0, nul);
                string[] fields = metadata.TrimEnd('\n').Split(UnitSeparator);
                // Segments with fewer than seven fields are dropped without any error.
                if (fields.Length < 7)
                    continue;

                // Subject re-joins fields six onward, so a subject that contains UnitSeparator
                // survives intact; an empty parents field gives an empty Parents array.
                GitCommitRecord record = new GitCommitRecord
                {
                    Sha = fields[0],
                    Short = fields[1],
                    Parents = fields[2].Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    Author = fields[3],
                    AuthorEmail = fields[4],
                    Date = fields[5],
                    Subject = string.Join(UnitSeparator, fields, 6, fields.Length - 6)
                };

                if (files != GitLogFiles.None)
                {
                    // Without a NUL the file text is empty, and both parsers then return an empty
                    // list, so Files is non-null whenever a file list was requested.
                    string fileOutput = nul < 0 ? string.Empty : segment.Substring(nul + 1).TrimStart('\n');
                    string[] tokens = fileOutput.Split('\0');
                    // Any files value other than None and NameStatus selects numstat parsing.
                    record.Files = files == GitLogFiles.NameStatus ? ParseNameStatus(tokens) : ParseNumstat(tokens);
                }

                records.Add(record);
            }
            return records;
        }

        /// <summary>
        /// Mutates nameStatus in place. If numstat holds the same hash twice, the later record
        /// wins; commits or paths with no numstat match keep their existing counts, and renamed
        /// entries are matched on their new Path.
        /// </summary>
        public static void MergeNumstat(List<GitCommitRecord> nameStatus, List<GitCommitRecord> numstat)
        {
            Dictionary<string, GitCommitRecord> lookup = new Dictionary<string, GitCommitRecord>(StringComparer.Ordinal);
            foreach (GitCommitRecord record in numstat)
                lookup[record.Sha] = record;

            foreach (GitCommitRecord commit in nameStatus)
            {
                if (commit.Files == null || !lookup.TryGetValue(commit.Sha, out GitCommitRecord numbers) || numbers.Files == null)
                    continue;

                Dictionary<string, GitFileChange> byPath = new Dictionary<string, GitFileChange>(StringComparer.Ordinal);
                foreach (GitFileChange change in numbers.Files)
                    byPath[change.Path] = change;

                foreach (GitFileChange change in commit.Files)
                {
                    if (!byPath.TryGetValue(change.Path, out GitFileChange counts))
                        continue;
                    change.Additions = counts.Additions;
                    change.Deletions = counts.Deletions;
                }
            }
        }

        private static void ParseBranchHeader(string line, GitStatusSnapshot snapshot)
        {
            // Searches from index 2 to skip the "# " prefix; for "# branch.ab +3 -1" the name is
            // "branch.ab" and the value "+3 -1". Headers with no value, and unknown names, are
            // ignored.
            int space = line.IndexOf(' ', 2);
            if (space < 0)
                return;

            string name = line.Substring(2, space - 2);
            string value = line.Substring(space + 1);
            switch (name)
            {
                case "branch.oid":
                    // The "(initial)" marker is stored as a null Oid rather than as a hash.
                    snapshot.Oid = value == "(initial)" ? null : value;
                    break;
                case "branch.head":
                    snapshot.Detached = value == "(detached)";
                    snapshot.Branch = snapshot.Detached ? null : value;
                    break;
                case "branch.upstream":
                    snapshot.Upstream = value;
                    break;
                case "branch.ab":
                    foreach (string token in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (token.Length < 2)
                            continue;

                        // NumberStyles.None accepts digits only, so the sign is read from token[0]
                        // and the rest parsed; "+3 -1" sets Ahead to 3 and Behind to 1.
                        if (!int.TryParse(token.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int count))
                            continue;
                        if (token[0] == '+')
                            snapshot.Ahead = count;
                        else if (token[0] == '-')
                            snapshot.Behind = count;
                    }
                    break;
            }
        }

        private static void AddEntry(GitStatusSnapshot snapshot, string line, int fieldCount, string renamedFrom)
        {
            // The split is capped at fieldCount so spaces inside the path stay in the last field.
            // Lines with too few fields, or whose status field is not exactly two characters, are
            // dropped.
            string[] fields = line.Split(' ', fieldCount);
            if (fields.Length < fieldCount || fields[1].Length != 2)
                return;

            snapshot.Entries.Add(new GitWorktreeEntry
            {
                Path = fields[fieldCount - 1],
                Index = V1Letter(fields[1][0]),
                Worktree = V1Letter(fields[1][1]),
                RenamedFrom = renamedFrom
            });
        }

        /// <summary>
        /// Maps the '.' placeholder for an unchanged column to a space, so ".M" becomes " M".
        /// </summary>
        private static string V1Letter(char c)
        {
            return c == '.' ? " " : c.ToString();
        }

        /// <summary>
        /// Tokens come in groups: a status then one path, or for R and C statuses the old path then
        /// the new path. Only the first status letter is kept, so "R100" becomes "R". Empty tokens
        /// are skipped, and a trailing status with no path ends the loop.
        /// </summary>
        private static List<GitFileChange> ParseNameStatus(string[] tokens)
        {
            List<GitFileChange> files = new List<GitFileChange>();
            int i = 0;
            while (i < tokens.Length)
            {
                string status = tokens[i];
                if (status.Length == 0)
                {
                    i++;
                    continue;
                }

                if ((status[0] == 'R' || status[0] == 'C') && i + 2 < tokens.Length)
                {
                    files.Add(new GitFileChange { Status = status.Substring(0, 1), OldPath = tokens[i + 1], Path = tokens[i + 2] });
                    i += 3;
                    continue;
                }

                if (i + 1 >= tokens.Length)
                    break;

                files.Add(new GitFileChange { Status = status.Substring(0, 1), Path = tokens[i + 1] });
                i += 2;
            }
            return files;
        }

        /// <summary>
        /// Each token is "additions\tdeletions\tpath"; for a rename the path part is empty and the
        /// old and new paths follow as the next two tokens. Tokens without two tabs are skipped.
        /// </summary>
        private static List<GitFileChange> ParseNumstat(string[] tokens)
        {
            List<GitFileChange> files = new List<GitFileChange>();
            int i = 0;
            while (i < tokens.Length)
            {
                string[] fields = tokens[i].Split('\t', 3);
                if (fields.Length < 3)
                {
                    i++;
                    continue;
                }

                GitFileChange change = new GitFileChange { Additions = ParseCount(fields[0]), Deletions = ParseCount(fields[1]) };
                if (fields[2].Length == 0 && i + 2 < tokens.Length)
                {
                    change.OldPath = tokens[i + 1];
                    change.Path = tokens[i + 2];
                    i += 3;
                }
                else
                {
                    change.Path = fields[2];
                    i++;
                }
                files.Add(change);
            }
            return files;
        }

        /// <summary>
        /// Returns null for anything but plain digits, including "-" and values too large for int.
        /// </summary>
        private static int? ParseCount(string value)
        {
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) ? count : (int?)null;
        }
    }
}
