/*
 * Holds the station's process-wide state: the base directory and the paths derived from it, the
 * StationDevice record, and the MQTT users managed through commands. Startup calls Prepare first,
 * which initializes the subsystems in a fixed order and ends by loading or creating Device.
 * LoadStartupOrRestoreActiveProject runs after that. Configuration is written as an encrypted
 * wrapper through a unique temp file, replaced under one lock with a .bak copy kept, and read back
 * with recovery from that copy. Outbound messages leave only through static events and one
 * delegate that other code subscribes to. Comm health checks keep snapshots between calls, so the
 * "new" kinds report what the last snapshot call found.
 */
using TalroTix.Rules;
using TalroTix.Things;
using TalroTix.Helpers;
using TalroTix.MQTT;
using TalroTix.Users;
using Newtonsoft.Json;
using System.Data;
using System.Collections.Immutable;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Python;
using TalroTix.Services;
using TalroTix.Commands;
using TalroTix.Visus;

namespace TalroTix.Station
{
    using TalroTix.VoT;
    using System.Data;
using TalroTix.Projects;

    public static class StationRuntime
    {
        public static string Version;

        public static string CFExecutablePath;

        /// <summary>
        /// Assigned only by PrepareStation, which Prepare calls last, so members that dereference
        /// Device (SendCOMMHealthCheck, StoreLastProcessCode, UpdateStationConfig) need Prepare to
        /// have run.
        /// </summary>
        public static StationDevice Device { get; set; }

        /// <summary>
        /// Falls back to Guid.Empty while Device is unset, so callers can read an id before Prepare
        /// without a null check.
        /// </summary>
        public static Guid id
        {
            get
            {
                if (Device != null)
                    return Device.Id;
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Stays null until startup assigns CFBasePath. Most path getters below pass it to
        /// Path.Combine, which throws ArgumentNullException on a null argument, so they must not be
        /// read before then.
        /// </summary>
        private static string? _basePath = null;

        /// <summary>
        /// Project startup path from CLI arguments, stored before StationRuntime.CFBasePath is set.
        /// Used by LoadStartupOrRestoreActiveProject() after initialization.
        /// </summary>
        internal static string? DeferredStartupProject { get; set; }

        /// <summary>
        /// Branch for DeferredStartupProject when it is a Git URL (positional branch or -branch).
        /// </summary>
        internal static string? DeferredStartupBranch { get; set; }

        /// <summary>
        /// Plain pass-through with no validation or normalization; every path below is built from
        /// whatever value is stored here.
        /// </summary>
        public static string? CFBasePath
        {
            get { return _basePath; }
            set { _basePath = value;}
        }

        /// <summary>
        /// Reading the path has a side effect: the stats directory is created on every get, so
        /// callers can write into it right away.
        /// </summary>
        public static string ConfigPathStats
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "stats"));
                return Path.Combine(CFBasePath, "stats");
            }
        }

        /// <summary>
        /// Only the bin directory is created here; the file itself may not exist yet.
        /// </summary>
        public static string ConfigPathBroker
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Anselmo.ralph");
            }
        }
        
        /// <summary>
        /// Unlike its neighbours this getter does not create bin. PrepareStation tests File.Exists
        /// on it, and on first run CreateOrUpdateConfig writes the temp file beside it.
        /// </summary>
        public static string ConfigStationData
        {
            get
            {
                return Path.Combine(CFBasePath, "bin", "monica.sintra");
            }
        }
        
        //routes.lot
        public static string ConfigPathRoutes
        {
            // Both file names are handed to LotStateFiles.Resolve unchanged; the returned path is
            // used as is.
            get
            {
                return LotStateFiles.Resolve("routes.lot", "Roberto.Leal");
            }
        }
        //rules.lot
        public static string ConfigPathRules
        {
            // Same resolution pattern as the routes path, with its own pair of names.
            get
            {   
                return LotStateFiles.Resolve("rules.lot", "Ze.Cabra");
            }
        }
        
        //actions.lot
        public static string ConfigPathActions
        {
            // Same resolution pattern as the routes path, with its own pair of names.
            get
            {
                return LotStateFiles.Resolve("actions.lot", "Saul.Ricardo");
            }
        }
        
        public static string ConfigPathModels
        {
            get
            {
                // Same resolution pattern as the routes path, with its own pair of names.
                return LotStateFiles.Resolve("models.lot", "Marco.Paulo");
            }
        }
        
        public static string ConfigPathPythonScripts
        {
            get
            {
                // Creates bin but not the Python scripts path itself, so the caller must create it
                // if it is used as a folder.
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Python.Scripts");
            }
        }
        
        public static string ConfigPathVisu
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                // As with the scripts path, only the parent bin directory is guaranteed to exist.
                return Path.Combine(CFBasePath, "bin", "Iran.Costa");
            }
        }

        public static string ConfigRetainData
        {
            get
            {
                // Does not create bin, so the caller must create it before writing here.
                return Path.Combine(CFBasePath, "bin", "Jose.Cid");
            }
        }

        public static string ConfigPathUsers
        {
            get
            {
                // Creates bin so a first save of the user list finds its folder.
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "ana.malhoa");
            }
        }

        /// <summary>
        /// Serializes the migration block of ResolveStatePath within this process only; separate
        /// processes are not coordinated by it.
        /// </summary>
        private static readonly object StateMigrationLock = new object();

        /// <summary>
        /// Resolves a runtime state file preferring the new name over a legacy filename.
        /// When the new file is absent but the legacy one exists, the legacy bytes are copied (not moved)
        /// to the new name, so a downgrade to an older binary still finds its data.
        /// </summary>
        public static string ResolveStatePath(string fileName, string? legacyFileName = null)
        {
            // Fails fast on a null, empty or whitespace name before any directory is created.
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
            var binDirectory = Path.Combine(CFBasePath, "bin");
            // Created on every call so the returned path always has an existing parent, even on a
            // fresh base directory.
            Directory.CreateDirectory(binDirectory);
            var current = Path.Combine(binDirectory, fileName);
            // Fast path: with no legacy name, or once the new file exists, the new path is
            // returned, even if the file is absent and the caller will create it.
            if (string.IsNullOrWhiteSpace(legacyFileName) || File.Exists(current))
            {
                return current;
            }
            var legacy = Path.Combine(binDirectory, legacyFileName);
            // Neither file exists, so this is a fresh install and the new path is returned for the
            // caller to create.
            if (!File.Exists(legacy))
            {
                return current;
            }
            // The copy goes to a side name first so the new file appears only through the move. A
            // half-written new file would otherwise pass the File.Exists fast path on the next
            // call.
            var temporary = current + ".migrating.tmp";
            lock (StateMigrationLock)
            {
                // Re-checked under the lock because another thread may have finished the migration
                // between the unlocked check and acquiring the lock.
                if (File.Exists(current))
                {
                    return current;
                }
                var migrated = false;
                try
                {
                    // Overwrite is allowed so a temp left by an earlier failed attempt does not
                    // block this one.
                    File.Copy(legacy, temporary, overwrite: true);
                    // File.Move does not overwrite here, so if a new file appeared meanwhile the
                    // move throws, migrated stays false and the catch keeps that file.
                    File.Move(temporary, current);
                    // Set only after the move succeeds, so the cleanup below deletes the new file
                    // only when this call put it there.
                    migrated = true;
                    Serilog.Log.Information(
                        "Migrated state file {LegacyPath} to {CurrentPath}; the legacy file is retained for downgrade safety.",
                        legacy,
                        current);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex,
                        "Failed to migrate state file {LegacyPath} to {CurrentPath}", legacy, current);
                    // After a failure the temporary file, and a current file that this migration
                    // moved into place, are removed so the next call retries the migration from
                    // the legacy file, which is never touched. One that another writer created is
                    // kept.
                    try
                    {
                        if (File.Exists(temporary)) File.Delete(temporary);
                        if (migrated && File.Exists(current)) File.Delete(current);
                    }
                    catch (Exception cleanup)
                    {
                        Serilog.Log.Error(cleanup,
                            "Failed to clean up after a failed migration of {LegacyPath} to {CurrentPath}",
                            legacy,
                            current);
                    }
                }
            }
            // Returned whether or not migration succeeded; after a failure the file is absent and
            // callers see a missing state file, and the next call tries the migration again.
            return current;
        }

        public static string ConfigPathMcpTokens
        {
            // No legacy name is passed, so this and the next three paths never migrate and just
            // resolve to a file in bin.
            get { return ResolveStatePath("mcp-tokens.enc"); }
        }

        public static string ConfigPathAgentMemory
        {
            get { return ResolveStatePath("agent-memory.enc"); }
        }

        public static string ConfigPathAgentSkills
        {
            get { return ResolveStatePath("agent-skills.enc"); }
        }

        public static string ConfigPathThings
        {
            get { return ResolveStatePath("things.enc"); }
        }

        public static string StoragePath
        {
            get
            {
                // Falls back to the process working directory when no base path is set, so this
                // getter works before startup assigns one; the storage directory itself is not
                // created.
                return Path.Combine(
                    string.IsNullOrWhiteSpace(CFBasePath) ? Directory.GetCurrentDirectory() : CFBasePath,
                    "storage");
            }
        }

        public static string LogPath
        {
            get
            {
                // Created on each read, like the stats path.
                Directory.CreateDirectory(Path.Combine(CFBasePath, "log"));
                return Path.Combine(CFBasePath, "log");
            }
        }
        
        /// <summary>
        /// Three members take a fresh snapshot: TcpListeners, UdpListeners and TcpActiveConns. The
        /// three New members report the difference found by the most recent snapshot of their kind.
        /// UdpActiveConns never raises the event.
        /// </summary>
        public enum CommHealthObj
        {
            TcpListeners,
            TcpActiveConns,
            UdpActiveConns,
            UdpListeners,
            TcpNewActiveConnections,
            TcpNewListeners,
            UdpNewListeners
        }
        
        /// <summary>
        /// For each kind: current is the latest snapshot, previous is the one before it, and new
        /// holds entries of current that were absent from previous when that snapshot was taken.
        /// </summary>
        private static List<IpListener> currentTcpListeners = new List<IpListener>();
        private static List<IpListener> previousTcpListeners = new List<IpListener>();
        private static List<IpListener> newTcpListeners = new List<IpListener>();
        
        private static List<IpListener> currentUdpListeners = new List<IpListener>();
        private static List<IpListener> previousUdpListeners = new List<IpListener>();
        private static List<IpListener> newUdpListeners = new List<IpListener>();
        
        private static List<IpActiveConnection> currentTcpActiveConnections = new List<IpActiveConnection>();
        private static List<IpActiveConnection> previousTcpActiveConnections = new List<IpActiveConnection>();
        private static List<IpActiveConnection> newTcpActiveConnections = new List<IpActiveConnection>();
        
        /// <summary>
        /// Raised by SendCOMMHealthCheck with the JSON of the list and the kind that produced it.
        /// </summary>
        public static event Action<string, CommHealthObj> onCommHealthCheck;
        public static event Action onUpdateMQTTStats;
        public static event Action onUpdateMQTTGlobalBrokerStats;
        /// <summary>
        /// This event, the next one and the trace event are invoked without a null check by their
        /// Send methods, so a handler must be attached before those methods are called or they
        /// throw NullReferenceException.
        /// </summary>
        public static event Action<string> onUpdateCommandStationConsoleTopic;
        public static event Action<string, string> onUpdateMqttCommandReplyTopic;
        /// <summary>
        /// Script publishes come in two shapes, text and raw bytes; both events carry topic,
        /// payload, client id, QoS and the retain flag.
        /// </summary>
        public static event Action<string, string, string, int, bool> onUpdateTopicFromScripts;
        public static event Action<string, byte[], string, int, bool> onUpdateTopicFromScriptsWithPayloadAsByteArray;
        public static event Action<string, string> onUpdateLogTraceTopic;
        
        public static void Prepare()
        {
            // Runs before any subsystem initializes, so the process stops before anything else is
            // touched if the state files are unusable.
            LotStateFiles.RequireUsableOrExit();

            // The broker command registry is validated before the dispatcher that depends on it is
            // initialized.
            TalroTix.Commands.BrokerCommandRegistry.ValidateOrThrow();

            TalroTix.Commands.LotCommandDispatcher.Initialize();

            PermissionRules.Initialize();
            ModelHandler.Initialize();
            EnvManager.Initialize();

            // The audit config is read, and a default file written if none exists, before
            // AuditLogger starts, so the logger never runs without settings; this needs
            // CFBasePath.
            var auditConfig = LoadAuditConfig();
            AuditLogger.Initialize(auditConfig);

            // Initialize Python script execution service BEFORE sourcing/visu so ExecuteScriptForBridge
            // is available as soon as scripts subscribe/publish. Start() no-ops while Python:enabled is false.
            PythonExecutor.Initialize();

            // The entity provider and the system info provider start after the executor that they
            // and later scripts use.
            PythonEntityProvider.Initialize();

            SystemInfoProvider.Initialize();

            ActionHandler.Initialize();
            VisusHandler.Initialize();
            ThemeHandler.Initialize();
            // ProjectManager.Initialize is called again in LoadStartupOrRestoreActiveProject, so
            // it must tolerate repeated calls.
            ProjectManager.Initialize();

            // Last step: initializers above run while Device may still be null, and Device is
            // assigned here.
            PrepareStation();
        }

        /// <summary>
        /// Runs after Prepare. A startup project given on the command line takes precedence and
        /// ends the method; otherwise the last active project is restored. Errors in either path
        /// are logged and never rethrown.
        /// </summary>
        public static void LoadStartupOrRestoreActiveProject()
        {
            // Routes are loaded from disk before Things and projects, whatever path is taken
            // below.
            TalroTix.Routes.RouteHandler.LoadRoutesFileAtBoot();

            // Load Things first so project entities can override .everything built-ins.
            ThingStartup.Load();

            // This branch always returns, so a failed startup project does not fall back to
            // restoring the last active one.
            if (DeferredStartupProject != null)
            {
                try
                {
                    ProjectManager.Initialize();

                    // Treated as a Git remote when it has a scheme, ends in .git, or uses the git@
                    // form. Example: "git@host:org/demo.git" counts as a URL, "./demo" does not.
                    var isStartupUrl = DeferredStartupProject.Contains("://") ||
                                       DeferredStartupProject.EndsWith(".git", StringComparison.Ordinal) ||
                                       DeferredStartupProject.StartsWith("git@", StringComparison.Ordinal);

                    string? projectName;
                    if (isStartupUrl)
                    {
                        var urlArg = DeferredStartupProject;
                        if (!string.IsNullOrEmpty(DeferredStartupBranch))
                            urlArg = urlArg + " " + DeferredStartupBranch;
                        var addResult = ProjectManager.AddProject(urlArg);
                        // On success AddProject's message carries the project name. On failure a
                        // name is derived from the URL so an already cloned project of that name
                        // can still be loaded below.
                        projectName = addResult.Success ? addResult.Message : null;
                        if (!addResult.Success)
                            projectName = ExtractProjectNameFromStartupUrl(DeferredStartupProject);
                    }
                    else if (Directory.Exists(DeferredStartupProject))
                    {
                        var fullInputPath = Path.GetFullPath(DeferredStartupProject);
                        var fullRootPath = Path.GetFullPath(ProjectManager.ProjectsRoot);
                        
                        // In-place when the given directory is the projects root or one of its
                        // ancestors. Example: input /data and root /data/projects, so
                        // "/data/projects" starts with "/data/" and is loaded in place. The
                        // comparison ignores case.
                        if (fullRootPath.StartsWith(fullInputPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || 
                            string.Equals(fullInputPath, fullRootPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // The name is the last segment of the given path, e.g. "data" for
                            // /data.
                            projectName = new DirectoryInfo(DeferredStartupProject).Name;
 
                            Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, 
                                $"Project path '{DeferredStartupProject}' is the data root — loading in-place (no copy).", 
                                "Result: {{Result}}", "SUCCESS");
                            
                            var startupInPlaceResult = ProjectManager.LoadProjectFromPath(projectName, fullInputPath);

                            if(startupInPlaceResult.Success)
                            {
                                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, 
                                    $"Startup project '{projectName}' loaded successfully.", 
                                    "Result: {{Result}}", "SUCCESS");
                            }
                            else
                            {
                                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                                    $"Failed to load startup project '{projectName}': {startupInPlaceResult.Message}", 
                                    "Result: {{Result}}", "FAIL");
                            }
                            // Returns here, so LoadProject below is not also run for the in-place
                            // case.
                            return;
                        }
                        
                        // Any other existing directory goes through AddProject; if that fails the
                        // directory's own name is used to try loading an existing project.
                        var addResult = ProjectManager.AddProject(DeferredStartupProject);
                        projectName = addResult.Success ? addResult.Message : new DirectoryInfo(DeferredStartupProject).Name;
                    }
                    else
                    {
                        // Neither a URL nor an existing directory, so the argument is taken to be
                        // the name of a project already known to ProjectManager.
                        projectName = DeferredStartupProject;
                    }

                    // An empty name, for example a successful AddProject with an empty message,
                    // skips loading without logging.
                    if (!string.IsNullOrEmpty(projectName))
                    {
                        var result = ProjectManager.LoadProject(projectName);
                        if (result.Success)
                        {
                            Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, 
                                $"Startup project '{projectName}' loaded successfully.", 
                                "Result: {{Result}}", "SUCCESS");
                        }
                        else
                        {
                            Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                                $"Failed to load startup project '{projectName}': {result.Message}", 
                                "Result: {{Result}}", "FAIL");
                        }
                    }
                }
                catch(Exception e)
                {
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                        $"Error loading startup project: {e.Message}", 
                        "Result: {{Result}}", "FAIL");
                }
                return;
            }

            // No CLI startup arg: re-apply last run's LoadProject so scripts subscribe under
            // projects/<last>/scripts.
            // Initialize + RestoreLastActiveProject happen here so ActiveProject is set
            // before we return.
            try
            {
                // Initialize runs here too so ActiveProject is set before this method returns, as
                // the comment above notes.
                ProjectManager.Initialize();
                var restoreResult = ProjectManager.RestoreLastActiveProject();
                // A successful restore with no active project logs nothing, which is the normal
                // case on a first run.
                if (!restoreResult.Success)
                {
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        $"Failed to restore previously active project: {restoreResult.Message}",
                        "Result: {{Result}}", "FAIL");
                }
                else if (ProjectManager.ActiveProject != null)
                {
                    Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success,
                        $"Previously active project '{ProjectManager.ActiveProject}' restored.",
                        "Result: {{Result}}", "SUCCESS");
                }
            }
            catch (Exception ex)
            {
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    $"Error restoring previously active project: {ex.Message}",
                    "Result: {{Result}}", "FAIL");
            }
        }

        private static string? ExtractProjectNameFromStartupUrl(string url)
        {
            // Trailing slashes go first so that a ".git/" ending is still stripped by the next
            // step.
            var trimmed = url.TrimEnd('/');
            if (trimmed.EndsWith(".git", StringComparison.Ordinal))
                trimmed = trimmed[..^4];
            var lastSlash = trimmed.LastIndexOf('/');
            if (lastSlash >= 0)
                trimmed = trimmed[(lastSlash + 1)..];
            return !string.IsNullOrEmpty(trimmed) ? trimmed : "project";
        }

        public static void ProcessCommand(string command, bool isTerminal)
        {
            // Split on single spaces: two spaces in a row yield an empty argument, and a value
            // containing spaces becomes several arguments.
            string[] args = command.Split(' ');
            TalroTix.Station.StationCommands.Main(args, isTerminal);
        }

        public static void ProcessCommand(string[] args, bool isTerminal)
        {
            // The array is passed on as given, so callers that already tokenized keep values that
            // contain spaces intact.
            TalroTix.Station.StationCommands.Main(args, isTerminal);
        }
        
        /// <summary>
        /// First run creates and persists a device record; later runs read it, recovering from the
        /// .bak copy if needed, or ending the process through ReadConfig.
        /// </summary>
        private static void PrepareStation()
        {
            if (!File.Exists(ConfigStationData))
            {
                Device = new StationDevice();
                Device.Refresh();
                // If the write fails, CreateOrUpdateConfig returns null, Device still lives in
                // memory, and the next start sees no file and creates a new record.
                CreateOrUpdateConfig(Device, ConfigStationData, withBackup: true);
            }
            else
            {
                // Always read config from path
                Device = ReadConfig<StationDevice>(ConfigStationData, withBackupRecovery: true);
            }
        }
        
        /// <summary>
        /// Persists the current in-memory Device; changes such as StoreLastProcessCode are not
        /// written until this is called.
        /// </summary>
        public static void UpdateStationConfig()
        {
            CreateOrUpdateConfig(Device, ConfigStationData, withBackup: true);
        }

        /// <summary>
        /// Returns path on success or null when encrypting or writing the temp fails. Errors from
        /// the commit step propagate, but the temp file is still removed. The backup name drops the
        /// extension: "bin/x.dat" backs up to "bin/x.bak", so two files that differ only by
        /// extension share one backup.
        /// </summary>
        public static string CreateOrUpdateConfig(object config, string path, bool withBackup, bool ownerOnly = false)
        {
            var folderName = Path.GetDirectoryName(path);
            var backupFileName = Path.Combine(folderName, Path.GetFileNameWithoutExtension(path) + ".bak");

            // A fresh Guid in "N" form per call, so concurrent writers of the same path never
            // share a temp file.
            var tempFile = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            AssetRuntimeConfiguration arg = new AssetRuntimeConfiguration();
            // Wrapped so ReadConfig can unwrap the same shape through its config member.
            arg.config = config;
            try
            {
                // Encrypt into a unique temp, then commit (and its backup) under one global lock,
                // so concurrent writers serialize and neither can leave a torn artifact.
                if (!TryWriteEncryptedFile(tempFile, arg, ownerOnly))
                    return null;

                lock (SecureConfigFile.Gate)
                {
                    SecureConfigFile.EnsureNotSymlink(path);
                    // The backup is copied from the file being replaced, so .bak always holds the
                    // previous committed version; the first write of a path has no backup.
                    if (withBackup && File.Exists(path))
                        SecureConfigFile.CopyAtomic(path, backupFileName);
                    SecureConfigFile.Replace(tempFile, path);
                }
                return path;
            }
            finally
            {
                // Normally the temp no longer exists after Replace; deletion errors are swallowed
                // so they neither mask the return value nor replace an exception already in
                // flight.
                try
                {
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Serializes the wrapper to JSON, encrypts that string and writes it through
        /// SecureConfigFile.WriteNew. Any exception is logged and turned into false, which
        /// CreateOrUpdateConfig reports as null.
        /// </summary>
        private static bool TryWriteEncryptedFile(string filePath, AssetRuntimeConfiguration contents, bool ownerOnly = false)
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                // The directory is taken only for the log message.
                var encryptedData = AesOperation.EncryptString(Newtonsoft.Json.JsonConvert.SerializeObject(contents));

                SecureConfigFile.WriteNew(filePath, encryptedData);
                if (MQTT.Config.isDebugFullLog()) Logger.LogActionAsync(Logger.Level.Information,Logger.Outcome.Success, "WriteToJsonFile", "Successfully wrote to file in " + dir, "File: {File}", filePath);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogActionAsync(Logger.Level.Error,Logger.Outcome.Fail, "WriteToJsonFile", "Failed writing config file " + filePath + ". Reason: " + e.Message, "File: {File}",
                    filePath);
                return false;
            }
        }

        /// <summary>
        /// Reads the encrypted wrapper and converts its config member to T. When the main file is
        /// unreadable, and recovery is allowed and a .bak exists, the backup is validated, copied
        /// over the main file and read back. Otherwise the process exits with -1. Only
        /// missing-file, JSON and decryption errors from the main read are caught; any other
        /// exception reaches the caller.
        /// </summary>
        public static T ReadConfig<T>(string assetPath, bool withBackupRecovery) where T : new()
        {
            var backupFileName = Path.Combine(Path.GetDirectoryName(assetPath), Path.GetFileNameWithoutExtension(assetPath) + ".bak");

            // Try reading main file
            try
            {
                AssetRuntimeConfiguration configuration = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);
                if (configuration != null)
                {
                    // config is turned back into text and deserialized again, so T need not match
                    // the type that was written, only its JSON shape.
                    return JsonConvert.DeserializeObject<T>(configuration.config.ToString());
                }

                // If the main file reads as null, still try a recovery.
                if (withBackupRecovery && File.Exists(backupFileName))
                {
                    try
                    {
                        // The backup is read first so a damaged backup throws here, before it can
                        // overwrite the main file.
                        configuration = ReadFromJsonFile<AssetRuntimeConfiguration>(backupFileName);
                        SecureConfigFile.CopyAtomic(backupFileName, assetPath);
                        // Read again from the main path so the value returned is what now sits on
                        // disk.
                        configuration = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);

                        Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "Reading Config", "Configuration was faulty, rolling back to last recover image", "Check disks and power management of your datahub");
                        Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Success, "Reading Config", "Rollback completed. Resuming!", "Check disks and power management of your datahub");
                        return JsonConvert.DeserializeObject<T>(configuration.config.ToString());
                    }
                    catch (Exception)
                    {
                        Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                        ProcessExit.FlushAndExit(-1);
                        return new T(); // unreachable, FlushAndExit terminates
                    }
                }

                Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                ProcessExit.FlushAndExit(-1);
                return new T(); // unreachable, FlushAndExit terminates
            }
            catch (Exception e) when (e is FileNotFoundException or JsonException or System.Security.Cryptography.CryptographicException)
            {
                // A decryption or authentication failure gets its own log line naming the file
                // before the common recovery below.
                if (e is System.Security.Cryptography.CryptographicException)
                {
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "Reading Config",
                        "Configuration file " + assetPath + " could not be decrypted or failed authentication: " + e.Message,
                        "File: {File}", assetPath);
                }

                // The backup recovery is itself inside a try, so a damaged/unreadable backup falls through to a diagnosed exit rather than to an uncaught exception.
                if (withBackupRecovery && File.Exists(backupFileName))
                {
                    try
                    {
                        var configuration = ReadFromJsonFile<AssetRuntimeConfiguration>(backupFileName);
                        SecureConfigFile.CopyAtomic(backupFileName, assetPath);
                        configuration = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);
                        return JsonConvert.DeserializeObject<T>(configuration.config.ToString());
                    }
                    catch (Exception)
                    {
                        Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                        ProcessExit.FlushAndExit(-1);
                        return new T(); // unreachable, FlushAndExit terminates
                    }
                }

                // No backup, or recovery not allowed: the process ends here.
                Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                ProcessExit.FlushAndExit(-1);
                return new T(); // unreachable, FlushAndExit terminates
            }
        }


        /// <summary>
        /// Reads audit_config.json directly under the base path as plain JSON, not encrypted and
        /// not in bin. A file holding null yields defaults. Any error yields defaults with a
        /// warning, so Prepare never fails here.
        /// </summary>
        private static AuditConfig LoadAuditConfig()
        {
            try
            {
                var configPath = Path.Combine(CFBasePath, "audit_config.json");

                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    return JsonConvert.DeserializeObject<AuditConfig>(json) ?? new AuditConfig();
                }
                else
                {
                    // Create default config file
                    var defaultConfig = new AuditConfig();
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(defaultConfig, Newtonsoft.Json.Formatting.Indented);
                    // A missing file is replaced with indented defaults so an operator can edit it
                    // on the next start.
                    File.WriteAllText(configPath, json);
                    Serilog.Log.Information("Created default audit configuration at {Path}", configPath);
                    return defaultConfig;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to load audit configuration, using defaults");
                return new AuditConfig();
            }
        }

        /// <summary>
        /// Serializes, encrypts and writes through SecureConfigFile.WriteAtomic, with no wrapper
        /// and no .bak copy, unlike CreateOrUpdateConfig. Every error is caught and logged, so
        /// callers learn nothing of a failure.
        /// </summary>
        public static async void WriteToJsonFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
        {
            TextWriter writer = null;
            // GetPathRoot gives the drive or root of filePath, e.g. "/" for "/srv/a/b.enc", so the
            // directory check and the log text refer to that root.
            var folderName = Path.GetPathRoot(filePath);

            var data = "WriteToJsonFile";
            try
            {
                var jsonSerializer = Newtonsoft.Json.JsonConvert.SerializeObject(objectToWrite);
                if(!Directory.Exists(folderName))
                {
                    var di = Directory.CreateDirectory(folderName);
                }
                // Appending is refused with an exception that the catch below logs, so nothing is
                // written.
                if (append)
                    throw new NotSupportedException("Encrypted configuration files cannot be appended to.");

                SecureConfigFile.WriteAtomic(filePath, AesOperation.EncryptString(jsonSerializer));

                const string outcome = "[SUCCESS]";
                var completeMessage = "Successfully wrote to file in " + folderName;
                if (MQTT.Config.isDebugFullLog()) Logger.LogActionAsync(Logger.Level.Information,Logger.Outcome.Success, data, completeMessage, "File: {File}", filePath);

            }
            catch (Exception e)
            {
                const string outcome = "[FAIL]";
                var message = "Failed managing writing file in " + folderName + ". Reason: " + e.Message;
                Logger.LogActionAsync(Logger.Level.Error,Logger.Outcome.Success, data, message, "Folder: {Folder}", folderName);
            }
            finally
            {
                writer?.Close();
            }
        }

        /// <summary>
        /// Decrypts then deserializes. Decryption, missing-file and JSON errors propagate, which is
        /// what ReadConfig's exception filter relies on.
        /// </summary>
        public static T ReadFromJsonFile<T>(string filePath) where T : new()
        {
            string? file = null;
            file = SecureConfigFile.ReadDecrypted(filePath);

            return JsonConvert.DeserializeObject<T>(file);
        }

        public static MQTTUser.UserChangeFeedback AddUser(string user, string password, string userRequesting)
        {
            // The requester is resolved as a federated session principal for the current command's
            // client id first, then as a local user by name. It may be null, and CheckPermission
            // decides what that means.
            var requestingUser = MQTTUsers.FederatedSessionPrincipal(userRequesting, TalroTix.Commands.CommandCallerContext.ClientId)
                ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            // Permission is checked before anything else, so an unauthorized caller cannot learn
            // whether a name is taken.
            var requestPermission = PermissionRules.CheckPermission(OperationType.UserManagementCreation, requestingUser);

            if (!requestPermission)
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            MQTTUser newUser = new MQTTUser();
            newUser.UserName = user;
            newUser.Password = password;
            // New users start with an empty base topic and without system configuration or user
            // management rights; those are granted later through ChangeSettings.
            newUser.AllowedBaseTopic = "";
            newUser.AllowedSystemConfiguration = false;
            newUser.AllowedUserManagement = false;

            // check if the user already exists
            if (MQTTUsers.Users.Any(u => u.UserName == newUser.UserName))
            {
                // user already exists
                return MQTTUser.UserChangeFeedback.UserAlreadyExists;
            }

            var validationFeedback = newUser.IsValidUserSettings();

            // check if the settings are valid
            if (validationFeedback != "OK!")
            {
                // user settings are not valid
                return MQTTUser.UserChangeFeedback.UserAddFailed;
            }
            
            MQTTUsers.Users.Add(newUser);
            // Added in memory and then saved with a .bak copy of the previous user file.
            MQTTUsers.Save(withBackup: true);
            return MQTTUser.UserChangeFeedback.Ok;
        }

        public static MQTTUser.UserChangeFeedback RemoveUser(string username, string userRequesting)
        {
            var requestingUser = MQTTUsers.FederatedSessionPrincipal(userRequesting, TalroTix.Commands.CommandCallerContext.ClientId)
                ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            // Lookup and the root check below both run before the permission check.
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);

            if (user == null)
            {
                // user does not exist
                return MQTTUser.UserChangeFeedback.UserNotFound;
            }
            
            // we dont remove root, the system super admin
            if (user.UserName.Equals("root"))
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            var requestPermission = PermissionRules.CheckPermission(OperationType.UserManagementRemove, requestingUser);

            if (!requestPermission)
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }
            
            MQTTUsers.Users.Remove(user);
            // Saved before the token cleanup, so the user is gone from disk even if token removal
            // then fails.
            MQTTUsers.Save(withBackup: true);

            // Tokens are removed by user name, so a later user created with the same name does not
            // inherit them.
            var removedTokenCount = MCP.McpTokenStore.RemoveTokensForUser(username);
            if (removedTokenCount > 0)
            {
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, "RemoveUser",
                    $"Deleted {removedTokenCount} MCP token(s) belonging to '{username}'.", "User: {User}", username);
            }

            return MQTTUser.UserChangeFeedback.OkRemoved;
        }

        public static MQTTUser.UserChangeFeedback ChangePassword(string username, string newPassword, string userRequesting)
        {
            var requestingUser = MQTTUsers.FederatedSessionPrincipal(userRequesting, TalroTix.Commands.CommandCallerContext.ClientId)
                ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);

            if (user == null)
            {
                // user does not exist
                return MQTTUser.UserChangeFeedback.UserNotFound;
            }

            var requestPermission = PermissionRules.CheckPermission(OperationType.UserManagementPasswordChange, requestingUser);

            if (!requestPermission)
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }
            
            // A refused password is undone, so the user keeps the old one.
            var oldPassword = user.Password;
            // Set first because IsValidUserSettings validates the whole user object, not the
            // password alone.
            user.Password = newPassword;
            
            var validationFeedback = user.IsValidUserSettings();

            if (validationFeedback != "OK!")
            {
                user.Password = oldPassword;
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
            }
            
            // Saved without a backup here, unlike add, remove and settings changes.
            MQTTUsers.Save(withBackup: false);

            // A password change does NOT revoke outstanding MCP Bearer tokens — they
            // were minted under the prior secret and keep working until revoked or
            // expired. Surface the fact so an operator rotating a credential after a
            // leak does not believe the token quietly died.
            var activeTokens = MCP.McpTokenStore.List(username)
                .Count(t => !t.Revoked && (!t.ExpiresUtc.HasValue || t.ExpiresUtc.Value > DateTime.UtcNow));
            if (activeTokens > 0)
            {
                Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Success, "ChangeUserPassword",
                    $"User '{username}' still has {activeTokens} active MCP token(s); a password change does not " +
                    "revoke them. Use -revokeMcpToken if the credential was compromised.", "User: {User}", username);
            }

            return MQTTUser.UserChangeFeedback.PasswordChangeSuccessful;
        }
        

        /// <summary>
        /// settingWithItsValue must be exactly "Property value" separated by one space, e.g.
        /// "AllowedUserManagement true". A value containing a space, or a double space, gives more
        /// than two parts and is refused.
        /// </summary>
        public static MQTTUser.UserChangeFeedback ChangeSettings(string username, string settingWithItsValue, string requestingUsername)
        {
            var requestingUser = MQTTUsers.FederatedSessionPrincipal(requestingUsername, TalroTix.Commands.CommandCallerContext.ClientId)
                ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUsername);
            // Permission is checked before the setting is parsed or the user looked up.
            var requestPermission = PermissionRules.CheckPermission(OperationType.UserManagementUpdate, requestingUser);

            if (!requestPermission)
            {
                // does not have permissions to change it
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            var splitedSettings = settingWithItsValue.Split(' ');

            if (splitedSettings.Length != 2)
            {
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
            }

            var value = splitedSettings[1];
            var propertyToChange = splitedSettings[0];
            

            var user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);

            if (user == null)
            {
                // user does not exist
                return MQTTUser.UserChangeFeedback.UserNotFound;
            }

            try
            {
                // Property lookup ignores case, so "allowedusermanagement" matches
                // AllowedUserManagement. A change rejected by validation is undone on the
                // in-memory user.
                var changedProperty = user.GetType().GetProperty(propertyToChange,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.IgnoreCase);
                // The old value is captured before the change so a validation failure can put it
                // back.
                var previousValue = changedProperty?.GetValue(user);
                // A null property, an unsupported type or an unparsable value all return false
                // here without changing the user.
                var innerResult = ChangeProperty(user, propertyToChange, value);
                if (!innerResult)
                {
                    return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
                }
                
                var validationFeedback = user.IsValidUserSettings();

                if (validationFeedback != "OK!")
                {
                    // Only the in-memory user is restored; nothing was saved, so the file is
                    // unchanged.
                    changedProperty.SetValue(user, previousValue);
                    return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
                }
                
                MQTTUsers.Save(withBackup: true); 
                
                return MQTTUser.UserChangeFeedback.SettingsChangeSuccessful;
            }
            catch
            {
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed; // Error in parsing new setting
            }
        }

        // User command handlers return typed CommandResults directly. Writing the receipt and
        // publishing the console topic remain centralized in LotCommandDispatcher.
        public static CommandResult AddUserCommand(string argument)
        {
            // The password is everything after the first space of the argument, so it may itself
            // contain spaces.
            var parsed = SplitUsernameAndData(argument, "Usage: -addUser <username> <password>");
            var failure = parsed.Error;
            if (failure != null) return FailedCommand(failure);
            return UserChangeToCommandResult(
                AddUser(parsed.Username, parsed.Data, TalroTix.Commands.LotCommandDispatcher.CurrentRequestingUser),
                parsed.Username, string.Empty);
        }

        public static CommandResult RemoveUserCommand(string argument)
        {
            // The whole trimmed argument is the user name; "bob extra" would look up a user named
            // "bob extra".
            var user = (argument ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(user))
                return FailedCommand("Usage: -removeUser <username>");
            return UserChangeToCommandResult(
                RemoveUser(user, TalroTix.Commands.LotCommandDispatcher.CurrentRequestingUser),
                user, string.Empty);
        }

        public static CommandResult ChangeSettingsCommand(string argument)
        {
            var parsed = SplitUsernameAndData(argument, "Usage: -changeUserSettings <username> <setting> <value>");
            var failure = parsed.Error;
            if (failure != null) return FailedCommand(failure);
            return UserChangeToCommandResult(
                ChangeSettings(parsed.Username, parsed.Data, TalroTix.Commands.LotCommandDispatcher.CurrentRequestingUser),
                parsed.Username, TalroTix.Commands.LotCommandDispatcher.RedactUserSettingForLog(parsed.Data));
        }

        /// <summary>
        /// Splits into the first word and the remainder. Example: "alice s3cret pw" gives ("alice",
        /// "s3cret pw", null); "alice" alone or blank input gives the usage text as Error.
        /// </summary>
        private static (string Username, string Data, string Error) SplitUsernameAndData(string argument, string usage)
        {
            if (string.IsNullOrWhiteSpace(argument)) return (string.Empty, string.Empty, usage);

            var parts = argument.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length < 2 ? (string.Empty, string.Empty, usage) : (parts[0], parts[1], null);
        }

        private static CommandResult FailedCommand(string message) =>
            new CommandResult { Success = false, Message = message };

        /// <summary>
        /// Maps every feedback value to a success flag and a message. The setting text appears only
        /// in the settings messages, and any unlisted value gives a generic failure.
        /// </summary>
        private static CommandResult UserChangeToCommandResult(MQTTUser.UserChangeFeedback feedback, string user, string setting)
        {
            var (success, message) = feedback switch
            {
                MQTTUser.UserChangeFeedback.OkRemoved => (true, $"User {user} removed successfully."),
                MQTTUser.UserChangeFeedback.Ok => (true, $"User {user} added successfully."),
                MQTTUser.UserChangeFeedback.PasswordChangeSuccessful => (true, $"Password for user {user} changed successfully."),
                MQTTUser.UserChangeFeedback.SettingsChangeSuccessful => (true, $"Setting {setting} for user {user} changed successfully."),
                MQTTUser.UserChangeFeedback.UserAlreadyExists => (false, $"User {user} already exists."),
                MQTTUser.UserChangeFeedback.UserNotFound => (false, $"User {user} not found."),
                MQTTUser.UserChangeFeedback.PermissionDenied => (false, $"Access denied: Insufficient permissions to modify settings for {user}."),
                MQTTUser.UserChangeFeedback.UserAddFailed => (false, $"Failed to add user {user} please verify if a password was provided and an username!"),
                MQTTUser.UserChangeFeedback.UserRemoveFailed => (false, $"Failed to remove user {user}!"),
                MQTTUser.UserChangeFeedback.PasswordChangeFailed => (false, $"Failed to change password for user {user} check if password is not empty!"),
                MQTTUser.UserChangeFeedback.SettingsChangeFailed => (false, $"Failed to change setting {setting} for user {user}!"),
                _ => (false, $"User change failed for {user}.")
            };
            return new CommandResult { Success = success, Message = message };
        }

        private static bool ChangeProperty(object user, string propertyName, string value)
        {
            // Case-insensitive lookup, matching the one ChangeSettings uses to capture the old
            // value, so both find the same property.
            var propertyInfo = user.GetType().GetProperty(propertyName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.IgnoreCase);

            if (propertyInfo == null)
                return false;

            // Convert the string value to the correct type
            var propertyType = propertyInfo.PropertyType;
            if (TryParseValue(value, propertyType, out var parsedValue))
            {
                propertyInfo.SetValue(user, parsedValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only bool, int, double and string are supported; any other type, or a parse error, gives
        /// false with a null result. bool.Parse accepts "true" or "FALSE" in any case. int.Parse of
        /// "3000000000" overflows and returns false. double.Parse uses the current culture, so
        /// "1.5" may fail where the comma is the decimal mark.
        /// </summary>
        static bool TryParseValue(string value, Type targetType, out object result)
        {
            try
            {
                if (targetType == typeof(bool))
                {
                    result = bool.Parse(value);
                    return true;
                }
                else if (targetType == typeof(int))
                {
                    result = int.Parse(value);
                    return true;
                }
                else if (targetType == typeof(double))
                {
                    result = double.Parse(value);
                    return true;
                }
                else if (targetType == typeof(string))
                {
                    result = value;
                    return true;
                }
                else
                {
                    result = null;
                    return false;
                }
            }
            catch
            {
                result = null;
                return false;
            }
        }

        public static void SendCommandResponse(string commandResponse)
        {
            // Invoked without a null check, so a handler must be attached first.
            onUpdateCommandStationConsoleTopic.Invoke(commandResponse);
        }

        public static void SendMqttCommandReply(string commandResponse, string baseTopic)
        {
            onUpdateMqttCommandReplyTopic.Invoke(commandResponse, baseTopic);
        }

        public static void SendTracePointData(string context, string topic)
        {
            onUpdateLogTraceTopic.Invoke(context, topic);
        }

        public static void SendMQTTState()
        {
            // Null-conditional, so with no subscriber the call does nothing.
            onUpdateMQTTStats?.Invoke();
        }

        public static void SendMQTTStateForced()
        {
            // Same effect as SendMQTTState; the name is kept as a separate entry point.
            SendMQTTState();
        }

        public static void SendMQTTGlobalStats()
        {
            onUpdateMQTTGlobalBrokerStats?.Invoke();
        }

        public static void SendPublishOfTopic(string topic, string payload, string clientid, int qos = 0, bool retain = false)
        {
            // Both overloads drop the publish silently when nothing subscribes to their event.
            onUpdateTopicFromScripts?.Invoke(topic, payload, clientid, qos, retain);
        }

        public static void SendPublishOfTopic(string topic, byte[] payload, string clientid, int qos = 0, bool retain = false)
        {
            onUpdateTopicFromScriptsWithPayloadAsByteArray?.Invoke(topic, payload, clientid, qos, retain);
        }

        /// <summary>
        /// Publishes through PublishAndWaitHandler and returns its result; returns false when no handler is set.
        /// </summary>
        public static async Task<bool> TryPublishOfTopicAsync(string topic, byte[] payload, string clientid, int qos = 0, bool retain = false)
        {
            // Copied to a local so a concurrent reset to null between the check and the call
            // cannot cause a null reference; the && makes a missing handler return false without
            // awaiting.
            var handler = PublishAndWaitHandler;
            return handler != null && await handler(topic, payload, clientid, qos, retain);
        }

        /// <summary>
        /// Assigned by whatever hosts the publish pipeline; until then TryPublishOfTopicAsync
        /// returns false.
        /// </summary>
        public static Func<string, byte[], string, int, bool, Task<bool>>? PublishAndWaitHandler { get; set; }

        /// <summary>
        /// Snapshot kinds always raise the event, even when nothing changed; New kinds raise only
        /// when the last snapshot found additions. Example: the first TcpListeners call compares
        /// against an empty list, so every listener is new; a second call with the same listeners
        /// leaves the new list empty and TcpNewListeners raises nothing.
        /// </summary>
        public static void SendCOMMHealthCheck(CommHealthObj obj)
        {
            var descriptionMessage = "Comm Health Check";
            var notificationMessage = $" ";
            
            try
            {
                var hasChanged = false; 
                var content = "";
                
                // Only the TCP listener lists get null guards; the UDP and connection lists rely
                // on their initializers.
                if (currentTcpListeners == null)
                {
                    currentTcpListeners = new List<IpListener>();
                }

                if (previousTcpListeners == null)
                {
                    previousTcpListeners = new List<IpListener>();
                }
    
                switch (obj)
                {
                    case CommHealthObj.TcpListeners:
                        // A null result becomes an empty list here; the UDP and active connection
                        // queries have no such fallback.
                        currentTcpListeners = Device.GetAllTCPListeners() ?? [];
                        // A listener is new when no previous entry has the same address and port.
                        newTcpListeners = currentTcpListeners
                            .Where(c => !previousTcpListeners.Any(p => p.Address == c.Address && p.Port == c.Port))
                            .ToList();
                        
                        content = Newtonsoft.Json.JsonConvert.SerializeObject(currentTcpListeners);
                        // The previous list is replaced by the same reference, so the next diff
                        // compares against this entire snapshot.
                        previousTcpListeners = currentTcpListeners;
                        hasChanged = true; 
                        break;
                    case CommHealthObj.UdpListeners:
                        currentUdpListeners = Device.GetAllUDPListeners();
                        newUdpListeners = currentUdpListeners
                            .Where(c => !previousUdpListeners.Any(p => p.Address == c.Address && p.Port == c.Port))
                            .ToList();
                            
                        content = Newtonsoft.Json.JsonConvert.SerializeObject(currentUdpListeners);
                        previousUdpListeners = currentUdpListeners;
                        hasChanged = true; 
                        break;
                    case CommHealthObj.TcpActiveConns:
                        currentTcpActiveConnections = Device.GetAllActiveConnections();
                        // A connection counts as new unless a previous entry matches on state,
                        // remote and local endpoint by ==, so a state change alone makes it new.
                        newTcpActiveConnections = currentTcpActiveConnections
                            .Where(c => !previousTcpActiveConnections.Any(p => p.State == c.State && p.RemoteEndPoint == c.RemoteEndPoint && p.LocalEndPoint == c.LocalEndPoint))
                            .ToList();
                        
                        content = Newtonsoft.Json.JsonConvert.SerializeObject(currentTcpActiveConnections);
                        previousTcpActiveConnections = currentTcpActiveConnections;
                        hasChanged = true; 
                        break;
                    case CommHealthObj.UdpActiveConns:
                        // Never raises the event for this kind.
                        content = "";
                        hasChanged = false;
                        break;
                    case CommHealthObj.TcpNewActiveConnections:
                        if (newTcpActiveConnections.Count > 0)
                        {
                            hasChanged = true;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(newTcpActiveConnections);
                        }
                        break;
                    case CommHealthObj.TcpNewListeners:
                        if (newTcpListeners.Count > 0)
                        {
                            hasChanged = true;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(newTcpListeners);
                        }
                        break;
                    case CommHealthObj.UdpNewListeners:
                        if (newUdpListeners.Count > 0)
                        {
                            hasChanged = true;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(newUdpListeners);
                        }
                        break;
                }

                if(hasChanged)
                {
                    onCommHealthCheck?.Invoke(content,obj);
                }
            }
            catch (Exception)
            {
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, descriptionMessage, notificationMessage, "AssetId= {AssetId}");
            }
        }

        /// <summary>
        /// Appends the id as text and keeps the list near 1000 entries by dropping the oldest after
        /// adding, so 1000 entries plus one becomes 1000 again. A list loaded longer than that
        /// shrinks by only one per call. Nothing is persisted here; UpdateStationConfig writes it.
        /// </summary>
        public static void StoreLastProcessCode(Guid guid)
        {
            if(Device.LastProcessChecks != null) 
            {
                Device.LastProcessChecks.Add(guid.ToString());
            }
            else
            {
                Device.LastProcessChecks = new List<string>();
                Device.LastProcessChecks.Add(guid.ToString());
            }

            if(Device.LastProcessChecks.Count > 1000)
            {
                // First() is the oldest entry because ids are only ever appended at the end.
                Device.LastProcessChecks.Remove(Device.LastProcessChecks.First());
            }
        }



    }
}
