/*
 * Acts as the broker's runtime hub. It holds the station device and the base folder, derives every
 * config and state path from that folder, and runs a two-phase startup: Prepare initializes the
 * subsystems and loads or creates the device record, then LoadStartupOrRestoreActiveProject loads
 * routes, things and a project. It also relays static events to subscribers and keeps TCP/UDP
 * snapshots between health-check calls so later calls can report what is new. Config files are
 * written and read encrypted, with a .bak copy used for recovery. User changes go through
 * permission checks and come back as feedback codes, which the command wrappers turn into
 * CommandResults.
 */
using TalroTix.Commands;
using TalroTix.Helpers;
using TalroTix.Projects;
using TalroTix.MCP;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Users;
using Newtonsoft.Json;
using Serilog;
using System.Reflection;
using System.Text;

namespace TalroTix.Station
{
    /// <summary>
    /// Top-level orchestrator for the broker's runtime. Holds the global paths
    /// to bin/log/stats/etc., re-exposes the cross-cutting events that
    /// downstream subsystems subscribe to, and delegates the actual work to
    /// the owning subsystem (routes, things, visus, projects, MCP, ...).
    /// </summary>
    public static class StationRuntime
    {
        /// <summary>
        /// Broker version.
        /// </summary>
        public static string Version = "2.0.0";
        /// <summary>
        /// Stays null until PrepareStation assigns it at the end of Prepare. StoreLastProcessCode,
        /// SendCOMMHealthCheck and UpdateStationConfig all dereference it, so they need Prepare to
        /// have run first.
        /// </summary>
        public static StationDevice Device { get; set; } = default;
        /// <summary>
        /// Falls back to Guid.Empty while Device is unset, so reading the id before Prepare does
        /// not throw.
        /// </summary>
        public static Guid id { get { return Device == null ? Guid.Empty : Device.Id; } }

        public static string CFExecutablePath = ""; //will always be the path where talrotix is executed

        /// <summary>
        /// Starts as an empty string. Until CFBasePath is set, every path below is built from
        /// Path.Combine("", ...) and is therefore relative to the process working directory.
        /// </summary>
        private static string _basePath = string.Empty;

        /// <summary>
        /// When non-null, LoadStartupOrRestoreActiveProject takes the --project branch instead of
        /// restoring the last project. The value may be a git URL, a local folder or a plain
        /// project name.
        /// </summary>
        internal static string DeferredStartupProject { get; set; } = null;
        internal static string DeferredStartupBranch { get; set; } = null;

        /// <summary>
        /// A plain pass-through with no validation. Every path property below is recomputed from
        /// this value on each read, so changing it redirects all later reads at once.
        /// </summary>
        public static string CFBasePath
        {
            get
            {
                return _basePath;
            }
            set
            {
                _basePath = value;
            }
        }

        /// <summary>
        /// Each read creates the stats folder if it is missing; CreateDirectory does nothing when
        /// the folder already exists. Callers always get back a folder that exists at that moment.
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
        /// Only the bin folder is created. The returned file path is not created here, so callers
        /// must handle the file being absent.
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
        /// Unlike the neighbouring getters, this creates no folder. PrepareStation checks whether
        /// the file exists, and TryWriteEncryptedFile creates bin when it first writes the file.
        /// </summary>
        public static string ConfigStationData => Path.Combine(CFBasePath, "bin", "monica.sintra");
        // The lot state files are resolved through LotStateFiles.
        public static string ConfigPathRoutes => LotStateFiles.Resolve("routes.lot", "Roberto.Leal");
        /// <summary>
        /// These paths are not built from CFBasePath here. Their location, and what the second name
        /// is used for, is decided entirely inside LotStateFiles.Resolve.
        /// </summary>
        public static string ConfigPathRules => LotStateFiles.Resolve("rules.lot", "Ze.Cabra");
        public static string ConfigPathActions => LotStateFiles.Resolve("actions.lot", "Saul.Ricardo");
        public static string ConfigPathModels => LotStateFiles.Resolve("models.lot", "Marco.Paulo");
        /// <summary>
        /// Only bin is created on read; the Python.Scripts entry itself is neither created nor
        /// checked.
        /// </summary>
        public static string ConfigPathPythonScripts
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Python.Scripts");
            }
        }
        /// <summary>
        /// Same pattern: bin is ensured and the returned entry is left for its consumer to create.
        /// </summary>
        public static string ConfigPathVisu
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Iran.Costa");
            }
        }
        /// <summary>
        /// Like ConfigStationData, this only builds the path and creates no folder.
        /// </summary>
        public static string ConfigRetainData => Path.Combine(CFBasePath, "bin", "Jose.Cid");
        /// <summary>
        /// Each read ensures bin exists. The users entry is returned without checking whether it
        /// exists.
        /// </summary>
        public static string ConfigPathUsers
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "ana.malhoa");
            }
        }

        /// <summary>
        /// Serializes the copy-and-rename step of ResolveStatePath across threads. It is an
        /// in-process monitor only, so it does not coordinate separate processes.
        /// </summary>
        private static readonly object StateMigrationLock = new();

        /// <summary>
        /// Resolves a state file under the internal runtime tree, migrating a
        /// copy named <paramref name="legacyFileName"/> in the same folder on
        /// first use. The new path is returned in every case — a failed
        /// migration must never make the broker look in the wrong place; the
        /// legacy copy is kept, so downgrades stay safe.
        /// </summary>
        public static string ResolveStatePath(string fileName, string? legacyFileName = null)
        {
            // Throws for a null, empty or whitespace name before any folder is touched.
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

            var binPath = Path.Combine(CFBasePath, "bin");
            // Creating bin here gives both the returned path and the migration's temporary file an
            // existing folder.
            Directory.CreateDirectory(binPath);
            var currentPath = Path.Combine(binPath, fileName);

            // Fast path. Without a legacy name, or once the current file exists, no migration
            // happens. An existing current file always wins over a legacy one.
            if (string.IsNullOrWhiteSpace(legacyFileName) || File.Exists(currentPath))
                return currentPath;

            // The legacy copy is looked for in the same bin folder. If it is absent, as on a fresh
            // install, the new path is returned and whoever writes first creates the file.
            var legacyPath = Path.Combine(binPath, legacyFileName);
            if (!File.Exists(legacyPath))
                return currentPath;

            lock (StateMigrationLock)
            {
                // Second check under the lock: another thread may have finished the migration
                // between the unlocked check and acquiring the lock.
                if (File.Exists(currentPath))
                    return currentPath;

                // The copy goes to a sibling temporary file and is then renamed, so the current
                // path only ever appears with complete contents. For example, bin/things.enc is
                // staged as bin/things.enc.migrating.tmp.
                var temporaryPath = currentPath + ".migrating.tmp";
                var migrated = false;
                try
                {
                    // overwrite:true replaces a temporary file left behind by an earlier
                    // interrupted attempt.
                    File.Copy(legacyPath, temporaryPath, overwrite: true);
                    // File.Move without overwrite throws if the current path has appeared in the
                    // meantime. The catch then runs, and a file written by someone else is not
                    // replaced.
                    File.Move(temporaryPath, currentPath);
                    migrated = true;
                    Log.Information(
                        "Migrated state file {LegacyPath} to {CurrentPath}; the legacy file is retained for downgrade safety.",
                        legacyPath,
                        currentPath);
                }
                catch (Exception error)
                {
                    // The legacy file is never modified on failure. Cleanup follows, and the
                    // method still returns the new path.
                    Log.Error(error, "Failed to migrate state file {LegacyPath} to {CurrentPath}", legacyPath, currentPath);

                    try
                    {
                        // Removes the staged copy so the next call starts with a clean copy.
                        if (File.Exists(temporaryPath))
                            File.Delete(temporaryPath);

                        // A destination written by this migration is removed; one created
                        // concurrently by another writer is kept.
                        if (migrated && File.Exists(currentPath))
                            File.Delete(currentPath);
                    }
                    catch (Exception cleanupError)
                    {
                        // Cleanup errors are only logged and swallowed; the caller still receives
                        // currentPath.
                        Log.Error(cleanupError, "Failed to clean up after a failed migration of {LegacyPath} to {CurrentPath}", legacyPath, currentPath);
                    }
                }
            }

            // Reached after both success and failure, so callers always get the same path for the
            // same fileName.
            return currentPath;
        }

        // Broker-written runtime state files live under the bin directory.
        public static string ConfigPathMcpTokens => ResolveStatePath("mcp-tokens.enc");
        /// <summary>
        /// No legacy name is passed for these two or for the token path above. ResolveStatePath
        /// therefore only ensures bin exists and never migrates them.
        /// </summary>
        public static string ConfigPathAgentMemory => ResolveStatePath("agent-memory.enc");
        public static string ConfigPathThings => ResolveStatePath("things.enc");
        /// <summary>
        /// Each read creates the log folder under the base path if it is missing.
        /// </summary>
        public static string LogPath
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "log"));
                return Path.Combine(CFBasePath, "log");
            }
        }

        #region tcp and udp change state

        /// <summary>
        /// Three listener lists work together. "current" is the latest read. "previous" is the
        /// snapshot from the prior refresh, used to diff against. "new" holds entries in current
        /// that were absent from previous, and the TcpNewListeners case reports it later.
        /// </summary>
        private static List<IpListener> currentTcpListeners = new List<IpListener>();
        private static List<IpListener> previousTcpListeners = new List<IpListener>();
        private static List<IpListener> newTcpListeners = new List<IpListener>();

        /// <summary>
        /// UDP counterparts of the TCP listener lists; UdpListeners refreshes them and
        /// UdpNewListeners reads them.
        /// </summary>
        private static List<IpListener> currentUdpListeners = new List<IpListener>();
        private static List<IpListener> previousUdpListeners = new List<IpListener>();
        private static List<IpListener> newUdpListeners = new List<IpListener>();


        /// <summary>
        /// Active TCP connections are diffed on state plus both endpoints. A connection that only
        /// changes state therefore shows up again as new.
        /// </summary>
        private static List<IpActiveConnection> currentTcpActiveConnections = new List<IpActiveConnection>();
        private static List<IpActiveConnection> previousTcpActiveConnections = new List<IpActiveConnection>();
        private static List<IpActiveConnection> newTcpActiveConnections = new List<IpActiveConnection>();

        #endregion

        /// <summary>
        /// Selects what SendCOMMHealthCheck does. TcpListeners, UdpListeners and TcpActiveConns
        /// take a fresh snapshot and raise it. The three *New* values only report the diff left by
        /// the last matching refresh, so a refresh must run before its *New* counterpart.
        /// UdpActiveConns raises nothing.
        /// </summary>
        public enum CommHealthObj
        {
            TcpListeners,
            TcpActiveConns,
            UdpActiveConns,
            UdpListeners,
            TcpNewActiveConnections,
            TcpNewListeners,
            UdpNewListeners,
        }

        #region Cross-cutting events

        /// <summary>Per-listener comm-health signal (TCP/UDP listeners + active connections).</summary>
        public static event Action<string, CommHealthObj> onCommHealthCheck;

        /// <summary>Fired to ask the metrics broadcaster to push the local MQTT server stats.</summary>
        public static event Action onUpdateMQTTStats;
        /// <summary>Fired to ask the metrics broadcaster to push global MQTT stats.</summary>
        public static event Action onUpdateMQTTGlobalBrokerStats;
        /// <summary>Console topic the station console subscribes to.</summary>
        public static event Action<string> onUpdateCommandStationConsoleTopic;
        /// <summary>Per-client command reply topic.</summary>
        public static event Action<string, string> onUpdateMqttCommandReplyTopic;
        /// <summary>Topic update requested by a script.</summary>
        public static event Action<string, string, string, int, bool> onUpdateTopicFromScripts;
        /// <summary>Byte-array variant of <see cref="onUpdateTopicFromScripts"/>.</summary>
        public static event Action<string, byte[], string, int, bool> onUpdateTopicFromScriptsWithPayloadAsByteArray;
        /// <summary>Log-trace topic update.</summary>
        public static event Action<string, string> onUpdateLogTraceTopic;

        #endregion

        public static void Prepare()
        {
            // Refuse the broker start before any state-consuming initializer
            // opens the lot state files.
            LotStateFiles.RequireUsableOrExit();

            // Nothing in Prepare catches exceptions. An exception from any initializer propagates
            // to the caller and stops the remaining steps, including PrepareStation.
            BrokerCommandRegistry.ValidateOrThrow();
            LotCommandDispatcher.Initialize();
            PermissionRules.Initialize();
            ModelHandler.Initialize();
            EnvManager.Initialize();

            // LoadAuditConfig catches its own errors and returns defaults, so audit setup gets a
            // config object even when the file is unreadable.
            AuditConfig? auditConfig = LoadAuditConfig();
            AuditLogger.Initialize(auditConfig);

            // Initialize Python runtime before the Python entity provider
            Python.PythonExecutor.Initialize();

            // Initialize the Python entity provider before any Things are loaded
            Python.PythonEntityProvider.Initialize();

            // Initialize default system values
            Services.SystemInfoProvider.Initialize();

            // Action, visu and theme handlers are initialized after the Python runtime and system
            // info, in the order listed.
            Actions.ActionHandler.Initialize();

            Visus.VisusHandler.Initialize();

            VoT.ThemeHandler.Initialize();
            // ProjectManager.Initialize runs here and again inside both branches of
            // LoadStartupOrRestoreActiveProject, where it is inside a try.
            ProjectManager.Initialize();
            // Runs last, so Device stays null and id stays Guid.Empty while every earlier
            // initializer runs.
            PrepareStation();
        }

        /// <summary>
        /// Second phase of startup. Loads the on-disk routes and things into
        /// memory, then loads the startup project or restores the last active one.
        /// </summary>
        public static void LoadStartupOrRestoreActiveProject()
        {
            // Always load the routes file first, independent of whether a
            // project is active.
            RouteHandler.LoadRoutesFileAtBoot();

            // Thing registry — independent of active project.
            Things.ThingStartup.Load();

            // The --project branch ends with a return in every path, so the last-project restore
            // below is skipped whenever a startup project was given.
            if (DeferredStartupProject != null)
            {
                // --project mode: add the project if it's a URL, then load it
                try
                {
                    // Inside the try, so an initialization failure here is logged as a
                    // startup-project error instead of escaping.
                    ProjectManager.Initialize();

                    bool isUrl = DeferredStartupProject.Contains("://")
                              || DeferredStartupProject.EndsWith(".git")
                              || DeferredStartupProject.StartsWith("git@");

                    string? projectName;
                    if (isUrl)
                    {
                        // A branch is passed to AddProject as a second space-separated token of
                        // the same string.
                        string addUrl = DeferredStartupProject;
                        if (!string.IsNullOrEmpty(DeferredStartupBranch))
                            addUrl += " " + DeferredStartupBranch;
                        // AddProject may fail with "already exists" — that's acceptable
                        // during startup. Falls back to deriving a project name from
                        // the URL so we still attempt the load below.
                        var addRes = ProjectManager.AddProject(addUrl);
                        projectName = addRes.Success ? addRes.Message : ExtractProjectNameFromStartupUrl(DeferredStartupProject);
                    }
                    else
                    {
                        // Local path: either the data-root project itself, or
                        // another project folder.
                        if (Directory.Exists(DeferredStartupProject))
                        {
                            // Both sides are made absolute before comparing, so a relative
                            // argument such as "." compares correctly against the projects root.
                            string fullPath = Path.GetFullPath(DeferredStartupProject);
                            string projectsRoot = Path.GetFullPath(ProjectManager.ProjectsRoot);
                            // True when the given folder is the projects root itself or one of its
                            // ancestors. Appending the separator stops "/srv/data" from matching
                            // "/srv/data2/projects". For example, fullPath "/srv/data" and
                            // projectsRoot "/srv/data/projects" gives true. The comparison ignores
                            // case.
                            bool containsProjectsRoot = projectsRoot.StartsWith(fullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(fullPath, projectsRoot, StringComparison.OrdinalIgnoreCase);

                            if (containsProjectsRoot)
                            {
                                // Treat as the data-root project: derive the
                                // name from the directory and load in-place.
                                // No copy — the directory IS the live working
                                // state of the broker.
                                projectName = new DirectoryInfo(DeferredStartupProject).Name;
                                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, $"Project path '{DeferredStartupProject}' is the data root — loading in-place (no copy).", "Result: {{Result}}", "SUCCESS");
                                // Loads from the absolute folder under the folder's own name,
                                // without calling AddProject.
                                var inPlaceResult = ProjectManager.LoadProjectFromPath(projectName, fullPath);
                                if (inPlaceResult.Success)
                                    Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, $"Startup project '{projectName}' loaded successfully.", "Result: {{Result}}", "SUCCESS");
                                else
                                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, $"Failed to load startup project '{projectName}': {inPlaceResult.Message}", "Result: {{Result}}", "FAIL");
                                // Returns before the shared LoadProject call so the project is not
                                // loaded a second time by name.
                                return; // skip the generic LoadProject below — already done
                            }
                            else
                            {
                                // Other folder: AddProject could fail if it already
                                // exists - that's fine, the directory name is used instead
                                var addRes = ProjectManager.AddProject(DeferredStartupProject);
                                // On failure the folder's last segment becomes the name, for
                                // example "/opt/plant1" gives "plant1".
                                projectName = addRes.Success ? addRes.Message : new DirectoryInfo(DeferredStartupProject).Name;
                            }
                        }
                        else
                        {
                            // A value that is neither URL-like nor an existing folder is passed to
                            // LoadProject unchanged.
                            projectName = DeferredStartupProject; // already a project name
                        }
                    }

                    // An empty name skips loading without any log entry; this can only happen when
                    // AddProject succeeds with an empty Message.
                    if (!string.IsNullOrEmpty(projectName))
                    {
                        var loadResult = ProjectManager.LoadProject(projectName);
                        if (loadResult.Success)
                            Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, $"Startup project '{projectName}' loaded successfully.", "Result: {{Result}}", "SUCCESS");
                        else
                            Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, $"Failed to load startup project '{projectName}': {loadResult.Message}", "Result: {{Result}}", "FAIL");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, $"Error loading startup project: {ex.Message}", "Result: {{Result}}", "FAIL");
                }
                // Every exception in this branch has already been logged above, so startup
                // continues without a project.
                return; // skip "Last project" restore — --project already determined which project
            }

            // Default: restore last saved project
            try
            {
                // Default branch: initialization runs again here inside the try before the
                // restore.
                ProjectManager.Initialize();
                // A successful restore with no active project logs nothing, so nothing is logged
                // when no project was active before.
                var result = ProjectManager.RestoreLastActiveProject();
                if (!result.Success)
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, $"Failed to restore previously active project: {result.Message}", "Result: {{Result}}", "FAIL");
                else if (ProjectManager.ActiveProject != null)
                    Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, $"Previously active project '{ProjectManager.ActiveProject}' restored.", "Result: {{Result}}", "SUCCESS");
            }
            catch (Exception ex)
            {
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, $"Error restoring previously active project: {ex.Message}", "Result: {{Result}}", "FAIL");
            }
        }

        /// <summary>Derive a project name from a git URL for --project seeding.</summary>
        private static string ExtractProjectNameFromStartupUrl(string url)
        {
            string trimmed = url.TrimEnd('/');
            if (trimmed.EndsWith(".git"))
                trimmed = trimmed.Substring(0, trimmed.Length - 4);
            int lastSlash = trimmed.LastIndexOf('/');
            if (lastSlash >= 0)
                trimmed = trimmed.Substring(lastSlash + 1);
            return string.IsNullOrEmpty(trimmed) ? "project" : trimmed;
        }

        /// <summary>
        /// Process a command and returns a result and asks for a
        /// termination if the command received was a terminal communication type
        /// </summary>
        /// <param name="command"></param>
        public static void ProcessCommand(string command, bool isTerminal)
        {
            // Splits on single spaces only: two spaces in a row produce an empty argument, and
            // quoted text is not kept together.
            string[] split = command.Split(' ');
            StationCommands.Main(split, isTerminal);
        }

        public static void ProcessCommand(string[] args, bool isTerminal)
        {
            // Already-split arguments skip the space split and go straight to the command handler.
            StationCommands.Main(args, isTerminal);
        }

        /// <summary>
        /// First start: a new device record is refreshed and written with a backup. Later starts
        /// read it with backup recovery, which can end the process if both the file and its backup
        /// are unreadable.
        /// </summary>
        private static void PrepareStation()
        {
            // Everything does not exist? Create again
            if (!File.Exists(ConfigStationData))
            {
                Device = new StationDevice();
                Device.Refresh();
                // The returned path is not checked. If the write fails, Device still lives in
                // memory, the file stays missing, and the next start creates a new record.
                CreateOrUpdateConfig(Device, ConfigStationData, true);
            }
            else
            {
                // A null result from ReadConfig is assigned as-is; every path that cannot recover
                // exits the process instead of returning.
                Device = ReadConfig<StationDevice>(ConfigStationData, true);
            }
        }

        /// <summary>
        /// Persists the in-memory Device. Changes such as StoreLastProcessCode reach disk only when
        /// this is called.
        /// </summary>
        public static void UpdateStationConfig()
        {
            CreateOrUpdateConfig(Device, ConfigStationData, true);
        }

        #region Event Invokers

        /// <summary>
        /// With no subscriber attached, the call does nothing.
        /// </summary>
        public static void SendMQTTState()
        {
            onUpdateMQTTStats?.Invoke();
        }

        public static void SendMQTTGlobalStats()
        {
            onUpdateMQTTGlobalBrokerStats?.Invoke();
        }

        public static void SendCommandResponse(string commandResponse)
        {
            onUpdateCommandStationConsoleTopic.Invoke(commandResponse);
        }

        /// <summary>
        /// Sends a command reply to a client-specific reply topic.
        /// </summary>
        public static void SendMqttCommandReply(string commandResponse, string baseTopic)
        {
            onUpdateMqttCommandReplyTopic.Invoke(commandResponse, baseTopic);
        }

        /// <summary>
        ///  Sends a trace point data to an especific topic
        /// </summary>
        /// <param name="context"></param>
        /// <param name="topic"></param>
        public static void SendTracePointData(string context, string topic)
        {
            onUpdateLogTraceTopic.Invoke(context, topic);
        }

        /// <summary>
        /// This method send publish from a trigger from outside the engine
        /// like a Python script
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="payload"></param>
        public static void SendPublishOfTopic(string topic, string payload, string clientid, int qos = 0, bool retain = false)
        {
            // Fire-and-forget: the caller learns nothing about whether a subscriber existed or the
            // publish succeeded. TryPublishOfTopicAsync is the awaitable form.
            onUpdateTopicFromScripts?.Invoke(topic, payload, clientid, qos, retain);
        }

        /// <summary>
        /// This method send publish from a trigger from outside the engine
        /// like a Python script
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="payload"></param>
        public static void SendPublishOfTopic(string topic, byte[] payload, string clientid, int qos = 0, bool retain = false)
        {
            // Same as the string overload, but the payload is raised as raw bytes with no text
            // conversion.
            onUpdateTopicFromScriptsWithPayloadAsByteArray?.Invoke(topic, payload, clientid, qos, retain);
        }

        /// <summary>
        /// Set during startup. Bridges callers to the broker's async publish
        /// path so a publish can wait for its completion.
        /// </summary>
        public static Func<string, byte[], string, int, bool, Task<bool>>? PublishAndWaitHandler { get; set; }

        /// <summary>
        /// Returns a completed false task when no handler has been registered yet. Otherwise it
        /// returns the handler's own task.
        /// </summary>
        public static Task<bool> TryPublishOfTopicAsync(string topic, byte[] payload, string clientid, int qos = 0, bool retain = false)
        {
            // The handler is copied to a local once, so a concurrent reset to null between the
            // check and the call cannot cause a null dereference.
            var handler = PublishAndWaitHandler;
            if (handler == null)
                return Task.FromResult(false);
            return handler(topic, payload, clientid, qos, retain);
        }

        #endregion

        /// <summary>
        /// Refresh kinds read a new snapshot from Device, diff it against the previous one, store
        /// the diff for the matching *New* call and raise the full snapshot as JSON. *New* kinds
        /// raise only a non-empty stored diff. Any exception is logged with a generic message and
        /// no event is raised.
        /// </summary>
        public static void SendCOMMHealthCheck(CommHealthObj obj)
        {
            string methodName = "Comm Health Check";
            string uuid = " ";
            try
            {
                bool shouldLog = false;
                string jsonString = "";

                // Initialize lists if they are null
                if (currentTcpListeners == null)
                    currentTcpListeners = new List<IpListener>();
                if (previousTcpListeners == null)
                    previousTcpListeners = new List<IpListener>();
                
                switch (obj)
                {
                    case CommHealthObj.TcpListeners:
                        // A null listener list from the device becomes an empty list, so the diff
                        // and the serialization below always get a list.
                        currentTcpListeners = Device.GetAllTCPListeners() ?? new List<IpListener>();
                        newTcpListeners = currentTcpListeners
                            .Where(c => !previousTcpListeners.Any(p => p.Address == c.Address && p.Port == c.Port))
                            .ToList();

                        jsonString = JsonConvert.SerializeObject(currentTcpListeners);
                        // The stored snapshot is replaced only after the diff, so the next refresh
                        // is compared with this one.
                        previousTcpListeners = currentTcpListeners;
                        shouldLog = true;
                        break;

                    case CommHealthObj.UdpListeners:
                        // Same diff as TCP, on address and port of UDP listeners.
                        currentUdpListeners = Device.GetAllUDPListeners();
                        newUdpListeners = currentUdpListeners
                            .Where(c => !previousUdpListeners.Any(p => p.Address == c.Address && p.Port == c.Port))
                            .ToList();

                        jsonString = JsonConvert.SerializeObject(currentUdpListeners);
                        previousUdpListeners = currentUdpListeners;
                        shouldLog = true;
                        break;

                    case CommHealthObj.TcpActiveConns:
                        currentTcpActiveConnections = Device.GetAllActiveConnections();
                        // Matches on state plus local and remote endpoints. A connection that
                        // moves to another state therefore appears in the diff again.
                        newTcpActiveConnections = currentTcpActiveConnections
                            .Where(c => !previousTcpActiveConnections.Any(p =>
                                p.State == c.State &&
                                p.RemoteEndPoint == c.RemoteEndPoint &&
                                p.LocalEndPoint == c.LocalEndPoint))
                            .ToList();

                        jsonString = JsonConvert.SerializeObject(currentTcpActiveConnections);
                        previousTcpActiveConnections = currentTcpActiveConnections;
                        shouldLog = true;
                        break;

                    case CommHealthObj.UdpActiveConns:
                        // This kind produces no data and raises no event.
                        jsonString = "";
                        shouldLog = false;
                        break;

                    case CommHealthObj.TcpNewActiveConnections:
                        // Reports the diff kept by the last TcpActiveConns refresh without reading
                        // the device. Repeated calls return the same list until that refresh runs
                        // again, and an empty diff raises nothing.
                        if (newTcpActiveConnections.Count > 0)
                        {
                            shouldLog = true;
                            jsonString = JsonConvert.SerializeObject(newTcpActiveConnections);
                        }
                        break;

                    case CommHealthObj.TcpNewListeners:
                        if (newTcpListeners.Count > 0)
                        {
                            shouldLog = true;
                            jsonString = JsonConvert.SerializeObject(newTcpListeners);
                        }
                        break;

                    case CommHealthObj.UdpNewListeners:
                        if (newUdpListeners.Count > 0)
                        {
                            shouldLog = true;
                            jsonString = JsonConvert.SerializeObject(newUdpListeners);
                        }
                        break;
                }

                if (shouldLog)
                {
                    // Subscribers receive a JSON array together with the kind that produced it.
                    onCommHealthCheck?.Invoke(jsonString, obj);
                }
            }
            catch(Exception)
            {
                // Swallows any failure, such as Device still being null, so a health-check caller
                // is never interrupted.
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, methodName, uuid, "AssetId= {AssetId}");
            }
        }

        /// <summary>
        /// Appends the id to the device's list, creating the list when it is null. The list is
        /// capped at 1000 by dropping the oldest entry: with 1000 stored, adding one makes 1001,
        /// and index 0 is removed to return to 1000. Duplicates are kept. The change is in memory
        /// until UpdateStationConfig saves it.
        /// </summary>
        public static void StoreLastProcessCode(Guid guid)
        {
            if (Device.LastProcessChecks != null)
            {
                Device.LastProcessChecks.Add(guid.ToString());
            }
            else
            {
                Device.LastProcessChecks = new List<string>();
                Device.LastProcessChecks.Add(guid.ToString());
            }
            if (Device.LastProcessChecks.Count > 1000)
                Device.LastProcessChecks.Remove(Device.LastProcessChecks.First());
        }

        /// <summary>
        /// Reusable method to Create or update any configuration file changed in the broker
        /// </summary>
        /// <param name="config"></param>
        /// <returns>The working config path for the asset</returns>
        public static string CreateOrUpdateConfig(object config, string path, bool withBackup)
        {
            // The backup sits beside the target with its extension replaced, so "bin/state.dat"
            // backs up to "bin/state.bak". Two files that differ only in extension share one
            // backup name.
            var backupPath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + ".bak");
            // The GUID makes each call's temporary file unique, for example "bin/state.dat.<32 hex
            // digits>.tmp", so concurrent writers never open the same staging file.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var assetWrapper = new AssetRuntimeConfiguration
            {
                config = config
            };

            try
            {
                // Returns null when serialization, encryption or the write fails. The existing
                // file and its backup are left untouched.
                if (!TryWriteEncryptedFile(temporaryPath, assetWrapper))
                    return null;

                // The replacement is promoted only after a complete copy exists.
                if (withBackup && File.Exists(path))
                {
                    // The previous version is copied to .bak before it is replaced, so the backup
                    // holds the last good file. On the first write there is nothing to back up.
                    File.Copy(path, backupPath, overwrite: true);
                }

                // The staging file sits in the target's folder, so this replaces the target in one
                // rename instead of rewriting it in place.
                File.Move(temporaryPath, path, overwrite: true);
                return path;
            }
            finally
            {
                // Removes the staging file whenever the move did not happen, for example when the
                // copy or the move threw. Those exceptions still propagate to the caller after
                // this cleanup.
                try
                {
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch
                {
                    // A stale temporary file is left behind.
                }
            }
        }

        /// <summary>Write encrypted asset state to a newly-created file.</summary>
        private static bool TryWriteEncryptedFile(string filePath, AssetRuntimeConfiguration contents)
        {
            try
            {
                // Ensures the folder exists, so the first write of a file in a new folder
                // succeeds.
                var folder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // CreateNew fails if the unique name is unexpectedly occupied.
                var encryptedConfiguration = AesOperation.EncryptString(
                    JsonConvert.SerializeObject(contents));

                // CreateNew throws if the name already exists; the catch below turns that into
                // false. FileShare.None keeps other openers out while the body is written.
                using (FileStream stream = new FileStream(
                           filePath,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the file holds only the
                    // encrypted text.
                    writer.Write(encryptedConfiguration);
                    // The writer flush moves all text into the FileStream, so the disk flush below
                    // covers the whole body.
                    writer.Flush();

                    // Flush the complete encrypted body to disk before the file is moved.
                    stream.Flush(true);
                }

                // Success is logged only when full debug logging is enabled.
                if (TalroTix.MQTT.Config.isDebugFullLog())
                {
                    Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success,// [SUCCESS]
                        "WriteToJsonFile", "Successfully wrote to file in " + folder,
                        "File: {File}", filePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Every exception is logged and reported as false, so nothing escapes to
                // CreateOrUpdateConfig's caller from this step.
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail,//[FAIL]
                    "WriteToJsonFile", "Failed writing config file " + filePath + ". Reason: " + ex.Message,
                        "File: {File}", filePath);

                return false;
            }
        }


        /// <summary>
        /// Reusable method to read any configuration file changed in the broker
        /// </summary>
        /// <param name="assetPath"></param>
        /// <returns>The configuration read from the asset</returns>
        public static T ReadConfig<T>(string assetPath, bool withBackupRecovery) where T : new()
        {
            // Uses the same backup naming as CreateOrUpdateConfig, so it finds the .bak that
            // method wrote.
            var backupPath = Path.Combine(Path.GetDirectoryName(assetPath)!, Path.GetFileNameWithoutExtension(assetPath) + ".bak");

            // Attempt: Read the config and deserlize it
            try
            {
                // ReadFromJsonFile throws when the file is missing, cannot be decrypted or is not
                // valid JSON, which leads to the outer catch. A null result goes to the else
                // branch.
                AssetRuntimeConfiguration loadedConfiguration = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);
                if (loadedConfiguration != null)
                {
                    // The wrapper holds the config untyped, so it is turned back into JSON text
                    // and parsed as T.
                    T finalConfiguration = JsonConvert.DeserializeObject<T>(loadedConfiguration.config.ToString());
                    return finalConfiguration;
                }
                else
                {
                    // Recovery order: read the backup, where a bad backup throws into the fatal
                    // catch. Then copy it over the main file and read the main file again, so
                    // later reads find a good file.
                    if (withBackupRecovery && File.Exists(backupPath))
                    {
                        try
                        {
                            loadedConfiguration = ReadFromJsonFile<AssetRuntimeConfiguration>(backupPath);
                            // The damaged main file is overwritten here and is not kept anywhere.
                            File.Copy(backupPath, assetPath, overwrite: true);
                            loadedConfiguration = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);
                            Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "Reading Config", "Configuration was faulty, rolling back to last recover image", "Check disks and power management of your datahub");
                            Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Success, "Reading Config", "Rollback completed. Resuming!", "Check disks and power management of your datahub");
                            T finalConfiguration = JsonConvert.DeserializeObject<T>(loadedConfiguration.config.ToString());
                            return finalConfiguration;
                        }
                        catch (Exception)
                        {
                            Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                            // Exit ends the process. The return that follows is there only because
                            // the method must return a value.
                            Environment.Exit(-1);
                            return new T();
                        }
                    }
                    else
                    {
                        Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                        Environment.Exit(-1);
                        return new T();
                    }
                }
            }
            catch (Exception)
            {
                // Same recovery as the null case, reached when reading or parsing the main file
                // threw. It runs without the rollback log messages.
                if (withBackupRecovery && File.Exists(backupPath))
                {
                    try
                    {
                        var loadedConfiguration = ReadFromJsonFile<AssetRuntimeConfiguration>(backupPath);
                        File.Copy(backupPath, assetPath, overwrite: true);
                        loadedConfiguration = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);
                        T finalConfiguration = JsonConvert.DeserializeObject<T>(loadedConfiguration.config.ToString());
                        return finalConfiguration;
                    }
                    catch (Exception)
                    {
                        Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                        Environment.Exit(-1);
                        return new T();
                    }
                }
                else
                {
                    Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.calrorel.org and verify troubleshooting", "Disk files corrupted!");
                    Environment.Exit(-1);
                    return new T();
                }
            }
        }

        /// <summary>
        /// Read the audit config. Writes a default config file on first run.
        /// </summary>
        private static AuditConfig? LoadAuditConfig()
        {
            try
            {
                // The audit config sits at the base path root, not in bin, and is plain JSON
                // rather than encrypted.
                var auditConfigPath = Path.Combine(CFBasePath, "audit_config.json");
                if (File.Exists(auditConfigPath))
                {
                    var json = File.ReadAllText(auditConfigPath);
                    // A file containing JSON null gives a default config instead of null.
                    return JsonConvert.DeserializeObject<AuditConfig>(json) ?? new AuditConfig();
                }

                var defaultConfig = new AuditConfig();
                var defaultJson = JsonConvert.SerializeObject(defaultConfig, Newtonsoft.Json.Formatting.Indented);
                // On first run the defaults are written indented. If the write fails, the catch
                // still returns defaults, and the next start tries again.
                File.WriteAllText(auditConfigPath, defaultJson);
                Log.Information("Created default audit configuration at {Path}", auditConfigPath);
                return defaultConfig;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load audit configuration, using defaults");
                return new AuditConfig();
            }
        }

        /// <summary>
        /// The method contains no await, so it runs to completion before returning, and the caller
        /// cannot observe a failure. Unlike CreateOrUpdateConfig, it writes straight to the target
        /// with no staging file, no backup and no wrapper object.
        /// </summary>
        public static async void WriteToJsonFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
        {
            TextWriter writer = null;
            var folder = Path.GetDirectoryName(filePath);
            string preMsg = "WriteToJsonFile";
            string resString = "";
            try
            {
                var contentsToWriteToFile = JsonConvert.SerializeObject(objectToWrite);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    DirectoryInfo di = Directory.CreateDirectory(folder);
                }
                // Overwrites the file, or adds to its end when append is true; the encrypted text
                // is written as one block.
                writer = new StreamWriter(filePath, append);
                writer.Write(AesOperation.EncryptString(contentsToWriteToFile));
                resString = "[SUCCESS]";
                resString = $"Successfully wrote to file in {folder}";
                if (TalroTix.MQTT.Config.isDebugFullLog())
                {
                    Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, preMsg, resString, "File: {File}", filePath);
                }
                return;
            }
            catch (Exception e)
            {
                resString = "[FAIL]";
                resString = $"Failed managing writing file in {folder}. Reason: {e.Message}";
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Success, preMsg, resString, "Folder: {Folder}", folder);
                return;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Has no catch: a missing file, a decryption error or a JSON error propagates. ReadConfig
        /// relies on this to start backup recovery.
        /// </summary>
        public static T ReadFromJsonFile<T>(string filePath) where T : new()
        {
            TextReader reader = null;
            try
            {
                reader = new StreamReader(filePath);
                var fileContents = reader.ReadToEnd();
                // The whole file is decrypted as one string before JSON parsing.
                return JsonConvert.DeserializeObject<T>(AesOperation.DecryptString(fileContents));
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// The requester is resolved from the federated session for the current client id first,
        /// then by user name, and may end up null. Permission is checked before the existence test,
        /// so a denied caller learns nothing about which users exist.
        /// </summary>
        public static MQTTUser.UserChangeFeedback AddUser(string user, string password, string userRequesting)
        {
            var u = MQTTUsers.FederatedSessionPrincipal(userRequesting,
                        CommandCallerContext.ClientId)
                    ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            bool permission = PermissionRules.CheckPermission(OperationType.UserManagementCreation, u);
            if (!permission)
                return MQTTUser.UserChangeFeedback.PermissionDenied;

            MQTTUser newUser = new MQTTUser();
            newUser.UserName = user;
            newUser.Password = password;
            // New users start with an empty base topic and without system-configuration or
            // user-management rights; ChangeSettings grants them later.
            newUser.AllowedBaseTopic = "";
            newUser.AllowedSystemConfiguration = false;
            newUser.AllowedUserManagement = false;

            // Names are compared exactly and case-sensitively.
            var findUser = MQTTUsers.Users.Any(u => u.UserName == newUser.UserName);
            if (findUser)
                return MQTTUser.UserChangeFeedback.UserAlreadyExists;

            // Anything other than the literal "OK!" counts as invalid and is reported as
            // UserAddFailed, without the validator's message.
            var userCheck = newUser.IsValidUserSettings();
            if (userCheck != "OK!")
                return MQTTUser.UserChangeFeedback.UserAddFailed;

            MQTTUsers.Users.Add(newUser);
            // The user list is saved only after every check has passed, so rejected adds leave no
            // trace on disk.
            MQTTUsers.Save(true);

            return MQTTUser.UserChangeFeedback.Ok;
        }

        /// <summary>
        /// Checks run in this order: existence, then protection of the exact name "root", then
        /// permission. An unknown name therefore returns UserNotFound before any permission check.
        /// </summary>
        public static MQTTUser.UserChangeFeedback RemoveUser(string username, string userRequesting)
        {
            var u = MQTTUsers.FederatedSessionPrincipal(userRequesting,
                        CommandCallerContext.ClientId)
                    ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            var userToRemove = MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);

            if (userToRemove == null)
                return MQTTUser.UserChangeFeedback.UserNotFound;

            if (userToRemove.UserName.Equals("root"))
                return MQTTUser.UserChangeFeedback.PermissionDenied;

            bool permission = PermissionRules.CheckPermission(OperationType.UserManagementRemove, u);
            if (!permission)
                return MQTTUser.UserChangeFeedback.PermissionDenied;

            MQTTUsers.Users.Remove(userToRemove);
            MQTTUsers.Save(true);

            // Every MCP token belonging to the deleted user is removed as well.
            var revokedTokens = McpTokenStore.RemoveTokensForUser(username);
            if (revokedTokens > 0)
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, "RemoveUser",
                    $"Deleted {revokedTokens} MCP token(s) belonging to '{username}'.", "");

            return MQTTUser.UserChangeFeedback.OkRemoved;
        }

        /// <summary>
        /// Existence is checked before permission, so an unknown target returns UserNotFound even
        /// for a caller without rights.
        /// </summary>
        public static MQTTUser.UserChangeFeedback ChangePassword(string username, string newPassword,
            string userRequesting)
        {
            var u = MQTTUsers.FederatedSessionPrincipal(userRequesting,
                        CommandCallerContext.ClientId)
                    ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            var userToUpdate = MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);

            if (userToUpdate == null)
                return MQTTUser.UserChangeFeedback.UserNotFound;

            bool permission = PermissionRules.CheckPermission(OperationType.UserManagementPasswordChange, u);
            if (!permission)
                return MQTTUser.UserChangeFeedback.PermissionDenied;

            // The password is assigned before validation; when validation fails the previous
            // password is put back and nothing is saved.
            var previousPassword = userToUpdate.Password;
            // Assigned first because IsValidUserSettings validates the user object as it stands.
            userToUpdate.Password = newPassword;

            var passCheck = userToUpdate.IsValidUserSettings();
            if (passCheck != "OK!")
            {
                userToUpdate.Password = previousPassword;
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
            }

            MQTTUsers.Save(false);

            // Tokens are deliberately not revoked here; warn the operator instead
            // when this password change leaves active tokens in place.
            int activeTokens = McpTokenStore.List(username).Count(t => !t.Revoked &&
                (!t.ExpiresUtc.HasValue || t.ExpiresUtc.Value > DateTime.UtcNow));
            // A token counts as active when it is not revoked and has either no expiry or an
            // expiry later than now. A token that expired an hour ago is not counted.
            if (activeTokens > 0)
                Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Success, "ChangeUserPassword",
                    $"User '{username}' still has {activeTokens} active MCP token(s); a password change does not " +
                    "revoke them. Use -revokeMcpToken if the credential was compromised.", "");

            return MQTTUser.UserChangeFeedback.PasswordChangeSuccessful;
        }

        /// <summary>
        /// Permission is checked first, then the "setting value" format, then whether the target
        /// user exists.
        /// </summary>
        public static MQTTUser.UserChangeFeedback ChangeSettings(string username, string settingWithItsValue,
            string requestingUsername)
        {
            var u = MQTTUsers.FederatedSessionPrincipal(requestingUsername,
                        CommandCallerContext.ClientId)
                    ?? MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUsername);
            bool permission = PermissionRules.CheckPermission(OperationType.UserManagementUpdate, u);
            if (!permission)
                return MQTTUser.UserChangeFeedback.PermissionDenied;

            // Requires exactly two space-separated tokens. "AllowedUserManagement true" passes,
            // while a value containing a space, or a double space, gives three or more parts and
            // fails.
            string[] parts = settingWithItsValue.Split(' ');
            if (parts.Length != 2)
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;

            string settingName = parts[0];
            string value = parts[1];

            var userToChange = MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);
            if (userToChange == null)
                return MQTTUser.UserChangeFeedback.UserNotFound;

            try
            {
                // As with passwords, a changed value that later fails validation is reverted on
                // the in-memory user and nothing is saved.
                PropertyInfo changedProp = userToChange.GetType().GetProperty(settingName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Uses the same case-insensitive lookup as ChangeProperty, so the value captured
                // here belongs to the property that is about to change.
                object previousValue = changedProp?.GetValue(userToChange);
                // Returns false for an unknown property name, an unsupported property type or a
                // value that does not parse.
                if (!ChangeProperty(userToChange, settingName, value))
                    return MQTTUser.UserChangeFeedback.SettingsChangeFailed;

                var settingsCheck = userToChange.IsValidUserSettings();
                if (settingsCheck != "OK!")
                {
                    // Puts back the captured value, so the user in memory matches what is on disk
                    // again.
                    changedProp.SetValue(userToChange, previousValue);
                    return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
                }

                MQTTUsers.Save(true);
                return MQTTUser.UserChangeFeedback.SettingsChangeSuccessful;
            }
            catch
            {
                // Any exception is reported as a failed change, for example SetValue on a property
                // without a setter.
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
            }
        }

        #region Command-style outcome wrappers

        /// <summary>
        /// Wrap <see cref="AddUser"/> outcomes as a command result.
        /// </summary>
        public static CommandResult AddUserCommand(string argument)
        {
            // "alice secret" gives username "alice" and password "secret". The rest after the
            // first space is kept whole, so a password may contain spaces.
            var (username, data, error) = SplitUsernameAndData(argument, "Usage: -addUser <username> <password>");
            if (error != null) return FailedCommand(error);

            // The requesting user is whichever one the dispatcher currently records. The password
            // is also passed as the setting, but no add message includes it.
            return UserChangeToCommandResult(
                AddUser(username, data, LotCommandDispatcher.CurrentRequestingUser),
                username, data);
        }

        public static CommandResult RemoveUserCommand(string argument)
        {
            // A null or whitespace argument gives the usage text. The trimmed text is used whole
            // as the name.
            var username = (argument ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(username))
                return FailedCommand("Usage: -removeUser <username>");

            return UserChangeToCommandResult(
                RemoveUser(username, LotCommandDispatcher.CurrentRequestingUser), username, string.Empty);
        }

        /// <summary>
        /// "alice AllowedUserManagement true" gives "alice" and "AllowedUserManagement true".
        /// ChangeSettings then splits the second part again into exactly two tokens.
        /// </summary>
        public static CommandResult ChangeSettingsCommand(string argument)
        {
            var (username, data, error) = SplitUsernameAndData(argument, "Usage: -changeUserSettings <username> <setting> <value>");
            if (error != null) return FailedCommand(error);

            return UserChangeToCommandResult(
                ChangeSettings(username, data, LotCommandDispatcher.CurrentRequestingUser), username, data);
        }

        /// <summary>
        /// Splits the argument into the username and the rest, both required.
        /// A non-null error string means validation failed and no state was changed.
        /// </summary>
        private static (string Username, string Data, string? Error) SplitUsernameAndData(string argument, string usage)
        {
            // Null or whitespace input returns the caller's usage text as the error.
            if (string.IsNullOrWhiteSpace(argument))
                return (string.Empty, string.Empty, usage);

            // Splits into at most two parts, so "alice a b" gives "alice" and "a b". A lone word
            // gives one part and fails.
            var parts = argument.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return (string.Empty, string.Empty, usage);

            return (parts[0], parts[1], null);
        }

        private static CommandResult FailedCommand(string message) =>
            new CommandResult { Success = false, Message = message };

        /// <summary>
        /// Maps each feedback code to a success flag and a message. The setting text appears only
        /// in the settings-change messages, and codes not listed fall to a generic failure.
        /// </summary>
        private static CommandResult UserChangeToCommandResult(MQTTUser.UserChangeFeedback feedback, string user, string setting)
        {
            var (success, message) = feedback switch
            {
                MQTTUser.UserChangeFeedback.OkRemoved =>
                    (true, $"User {user} removed successfully."),
                MQTTUser.UserChangeFeedback.Ok =>
                    (true, $"User {user} added successfully."),
                MQTTUser.UserChangeFeedback.PasswordChangeSuccessful =>
                    (true, $"Password for user {user} changed successfully."),
                MQTTUser.UserChangeFeedback.SettingsChangeSuccessful =>
                    (true, $"Setting {setting} for user {user} changed successfully."),

                MQTTUser.UserChangeFeedback.UserAlreadyExists =>
                    (false, $"User {user} already exists."),
                MQTTUser.UserChangeFeedback.UserNotFound =>
                    (false, $"User {user} not found."),
                MQTTUser.UserChangeFeedback.PermissionDenied =>
                    (false, $"Access denied: Insufficient permissions to modify settings for {user}."),
                MQTTUser.UserChangeFeedback.UserAddFailed =>
                    (false, $"Failed to add user {user} please verify if a password was provided and an username!"),
                MQTTUser.UserChangeFeedback.UserRemoveFailed =>
                    (false, $"Failed to remove user {user}!"),
                MQTTUser.UserChangeFeedback.PasswordChangeFailed =>
                    (false, $"Failed to change password for user {user} check if password is not empty!"),
                MQTTUser.UserChangeFeedback.SettingsChangeFailed =>
                    (false, $"Failed to change setting {setting} for user {user}!"),

                _ => (false, $"User change failed for {user}.")
            };

            return new CommandResult { Success = success, Message = message };
        }

        #endregion

        /// <summary>
        /// Change a specific property of the MQTTUser object based on the property name.
        /// </summary>
        private static bool ChangeProperty(object user, string propertyName, string value)
        {
            // The lookup ignores case, so "allowedusermanagement" finds AllowedUserManagement.
            // Only public instance properties are considered.
            PropertyInfo prop = user.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null)
                return false;

            Type propType = prop.PropertyType;
            // Converts the text to the property's exact type, and only then assigns it.
            if (TryParseValue(value, propType, out var parsedValue))
            {
                prop.SetValue(user, parsedValue);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Try to parse the string value to the appropriate type.
        /// </summary>
        private static bool TryParseValue(string value, Type targetType, out object result)
        {
            // Supports only bool, int, double and string; any other type, including nullable and
            // enum types, returns false. bool.Parse accepts "true" or "False" in any case, while
            // int and double use the current culture. For example "42" becomes 42 for an int, and
            // "yes" for a bool throws and returns false.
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
                    return false;  // Unsupported type
                }
            }
            catch
            {
                result = null;
                return false;  // Parsing failed
            }
        }
    }
}
