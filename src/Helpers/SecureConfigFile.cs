using Serilog;

namespace TalroTix.Helpers
{
    /// <summary>
    /// Shared file-write plumbing for the configuration and certificate files the broker secures with
    /// <see cref="AesOperation"/> (AES-256-GCM with the per-installation key).
    ///
    /// Every write goes through a securely created temp file — owner-only access (0600) — and an atomic
    /// replace with the target. So an interrupted write cannot leave a truncated file that would destroy
    /// the record. Each replace happens under a process-wide lock.
    ///
    /// Files written by older versions still hold the legacy envelope; <see cref="ReadDecrypted"/>
    /// reads either format and transparently re-encrypts legacy files in the new format.
    /// </summary>
    internal static class SecureConfigFile
    {
        /// <summary>Serializes the atomic replaces of the secured configuration and certificate files.</summary>
        internal static readonly object Gate = new();

        /// <summary>No secured file is ever rewritten through a symbolic link.</summary>
        internal static void EnsureNotSymlink(string path)
        {
            var fileInfo = new FileInfo(path);
            // LinkTarget covers an existing or dangling link; the reparse-point flag covers
            // Windows junctions and similar.
            if (fileInfo.LinkTarget != null || (fileInfo.Exists && fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            {
                throw new IOException($"Refusing to write {path}: it is a symbolic link.");
            }
        }

        /// <summary>Opens the file creation-only: a pre-planted file (or a symlink positioned at the
        /// target name) cannot capture the data.</summary>
        internal static void WriteNew(string path, string contents)
        {
            // A bare file name has no directory part, so nothing is created.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // CreateNew below already fails on an existing file or link; this check gives the
            // clearer error first.
            EnsureNotSymlink(path);

            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None
            };

            if (!OperatingSystem.IsWindows())
            {
                // Mode applies only at creation, which CreateNew guarantees; on Windows the file
                // takes the directory's inherited permissions.
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            using (var stream = new FileStream(path, options))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(contents);
                writer.Flush();
                // Forces the data to disk before the rename, so a crash after Replace cannot
                // expose an empty or partial target.
                stream.Flush(flushToDisk: true);
            }
        }

        /// <summary>The replace itself, under <see cref="Gate"/>.</summary>
        internal static void Replace(string tempPath, string path)
        {
            lock (Gate)
            {
                // Checked again under the lock because the target may have become a link since the
                // temp file was written.
                EnsureNotSymlink(path);
                File.Move(tempPath, path, overwrite: true);
            }
        }

        /// <summary>Writes the file securely, whole-file, through a creation-only temp file and an atomic
        /// replace. The temp file is deleted if it never replaced the target.</summary>
        internal static void WriteAtomic(string path, string contents)
        {
            // A random suffix per call keeps concurrent writes to the same target from colliding
            // on the temp name.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                WriteNew(tempPath, contents);
                Replace(tempPath, path);
            }
            finally
            {
                try
                {
                    // After a successful Move the temp file is gone, so this only deletes
                    // leftovers from a failed write or replace; cleanup errors are swallowed so
                    // they never hide the original exception.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>Atomic whole-file replace of one secured file by another (the PKI move/rename paths),
        /// under <see cref="Gate"/>.</summary>
        internal static void CopyAtomic(string source, string destination)
        {
            // Reads the stored text unchanged, so the copy keeps the source's encrypted format
            // without decrypting.
            WriteAtomic(destination, File.ReadAllText(source));
        }

        /// <summary>Reads and decrypts a secured file; a legacy-format file is read transparently and
        /// re-encrypted in the new format on the spot.</summary>
        internal static string ReadDecrypted(string path)
        {
            var storedText = File.ReadAllText(path);
            // Decryption errors propagate to the caller; only the migration below is best-effort.
            var plainText = AesOperation.DecryptString(storedText, out var wasLegacyFormat);

            if (wasLegacyFormat)
            {
                TryMigrate(path, storedText, plainText);
            }

            return plainText;
        }

        /// <summary>Re-encrypts a legacy-format file in the current format, provided the file has not
        /// changed since it was read.</summary>
        internal static bool TryMigrate(string path, string legacyText, string plainText)
        {
            try
            {
                // Gate is reentrant for the same thread, so WriteAtomic's inner Replace can take
                // it again while held here.
                lock (Gate)
                {
                    // Re-read under the lock (the file may have been replaced since the format decision).
                    if (!File.Exists(path) || !string.Equals(File.ReadAllText(path), legacyText, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    // Comparing against the text decrypted earlier stops this from overwriting a
                    // newer write with stale plaintext.
                    WriteAtomic(path, AesOperation.EncryptString(plainText));
                }

                Log.Information("Config encryption: migrated {Path} from the legacy format to AES-256-GCM with the per-install key.", path);
                return true;
            }
            catch (Exception exception)
            {
                // Migration is best-effort: the file stays readable and will be re-encrypted on its next write.
                Log.Warning(exception, "Config encryption: could not migrate {Path} from the legacy format; it stays readable and is re-encrypted on its next write.", path);
                return false;
            }
        }
    }
}
