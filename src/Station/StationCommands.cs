using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.MQTT;
using TalroTix.Rules;
using TalroTix.Users;

namespace TalroTix.Station
{
    /// <summary>
    /// The station's command entry, for the process command line (<c>isTerminal</c>) and for the
    /// commands published on <c>$SYS/{OS}/Shell</c> and <c>$SYS/{OS}/Command</c>.
    ///
    /// Command line, read before anything else starts:
    ///   -dataPath|--data-path &lt;dir&gt;          data folder (else CALROREL_DATA_PATH, else CONFIG_PATH, else the executable's folder)
    ///   [--project|-project] &lt;folder|git URL|name&gt; [branch]   start-up project, with an optional positional branch
    ///   --branch|-branch &lt;branch&gt;             branch of a git start-up project
    ///   -activate [--no-wait]                 activation maintenance command; runs and exits
    ///   -requestUser &lt;user&gt;                  user that broker commands given on the command line run as (default root)
    ///   any broker command (e.g. -createMcpToken &lt;username&gt; &lt;token-name&gt;) runs once the broker has started,
    ///   through the same licence gate, permission check and dispatcher as a command published on $SYS/Calrorel/Command.
    /// </summary>
    public static class StationCommands
    {
        private const string DefaultTerminalUser = "root";

        private static readonly List<string> _deferredCommands = new();
        private static string _terminalUser = DefaultTerminalUser;
        // Marks the flow of a command typed on the command line, so its replies are echoed to the console.
        private static readonly AsyncLocal<bool> _terminalFlow = new();
        private static int _consoleEchoAttached;

        public static void Main(string[] args, bool isTerminal)
        {
            args ??= Array.Empty<string>();

            if (!isTerminal)
            {
                // The published text was split on single spaces; joined back it is the text as sent.
                RunPublishedCommand(string.Join(" ", args));
                return;
            }

            ProcessStartupArguments(args.Where(a => !string.IsNullOrEmpty(a)).ToArray());
        }

        private static void ProcessStartupArguments(string[] args)
        {
            StationRuntime.CFExecutablePath = AppContext.BaseDirectory;

            string? dataPath = null;
            bool activate = false;
            bool activateWait = true;
            var brokerCommand = new List<string>();

            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];

                // Once a broker command starts, every later token belongs to it.
                if (brokerCommand.Count > 0)
                {
                    brokerCommand.Add(arg);
                    continue;
                }

                if (Is(arg, "-dataPath", "--data-path") && i + 1 < args.Length)
                {
                    dataPath = args[++i];
                }
                else if (Is(arg, "--project", "-project") && i + 1 < args.Length)
                {
                    StationRuntime.DeferredStartupProject = args[++i];
                    // A positional branch may follow the project.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith('-'))
                        StationRuntime.DeferredStartupBranch = args[++i];
                }
                else if (Is(arg, "--branch", "-branch") && i + 1 < args.Length)
                {
                    StationRuntime.DeferredStartupBranch = args[++i];
                }
                else if (Is(arg, "-activate", "--activate"))
                {
                    activate = true;
                }
                else if (Is(arg, "--no-wait", "-noWait"))
                {
                    activateWait = false;
                }
                else if (Is(arg, "-requestUser", "--request-user") && i + 1 < args.Length)
                {
                    _terminalUser = args[++i];
                }
                else if (BrokerCommandRegistry.ByToken.ContainsKey(arg) || MqttCommandParser.IsKnownCommand(arg))
                {
                    brokerCommand.Add(arg);
                }
                else if (!arg.StartsWith('-') && !arg.Contains('='))
                {
                    // Positional: the start-up project first, then its branch.
                    if (StationRuntime.DeferredStartupProject == null)
                        StationRuntime.DeferredStartupProject = arg;
                    else
                        StationRuntime.DeferredStartupBranch ??= arg;
                }
                // Anything else (host options such as --urls=...) is left to the web host.
            }

            var dataPathGiven = dataPath != null;
            dataPath ??= FirstSet(Environment.GetEnvironmentVariable("CALROREL_DATA_PATH"),
                                  Environment.GetEnvironmentVariable("CONFIG_PATH"))
                         ?? StationRuntime.CFExecutablePath;
            dataPath = Path.GetFullPath(dataPath);
            Directory.CreateDirectory(dataPath);
            StationRuntime.CFBasePath = dataPath;
            // The rest of the program reads the data root from CALROREL_DATA_PATH (e.g. the client certificate store).
            if (dataPathGiven)
                Environment.SetEnvironmentVariable("CALROREL_DATA_PATH", dataPath);

            if (activate)
            {
                Environment.Exit(RunActivation(activateWait));
            }

            if (brokerCommand.Count > 0)
            {
                lock (_deferredCommands)
                    _deferredCommands.Add(string.Join(" ", brokerCommand));
            }
        }

        /// <summary>
        /// The <c>-activate</c> maintenance command: loads what the activation state is read from,
        /// then hands on to <see cref="ActivationCli.RunAsync"/>. Ctrl+C stops the wait.
        /// </summary>
        private static int RunActivation(bool wait)
        {
            try
            {
                if (File.Exists(StationRuntime.ConfigPathBroker))
                    Config.MQTTConfig = StationRuntime.ReadConfig<MqttServiceConfiguration>(StationRuntime.ConfigPathBroker, true);
                LicenseManager.Initialize();
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine($"ERROR: activation failed: {ex.Message}");
                return 1;
            }

            using var cancellation = new CancellationTokenSource();
            ConsoleCancelEventHandler onCancel = (_, e) =>
            {
                e.Cancel = true;
                cancellation.Cancel();
            };
            Console.CancelKeyPress += onCancel;
            try
            {
                return ActivationCli.RunAsync(Console.Out, wait && ActivationCli.IsInteractive(), cancellation.Token)
                    .GetAwaiter().GetResult();
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }

        /// <summary>
        /// Runs the broker commands given on the command line; called once the broker has started.
        /// </summary>
        public static void RunDeferredCommands()
        {
            string[] commands;
            lock (_deferredCommands)
            {
                commands = _deferredCommands.ToArray();
                _deferredCommands.Clear();
            }
            if (commands.Length == 0)
                return;

            AttachConsoleEcho();
            foreach (var command in commands)
            {
                _terminalFlow.Value = true;
                try
                {
                    RunCommand(command, _terminalUser, clientId: "", replyToConsoleTopic: false);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Command line command failed: {Command}", LotCommandDispatcher.RedactCommandForLog(command));
                    Console.Out.WriteLine($"ERROR: {ex.Message}");
                }
                finally
                {
                    _terminalFlow.Value = false;
                }
            }
        }

        /// <summary>A command published on $SYS/{OS}/Shell or $SYS/{OS}/Command (permission already checked).</summary>
        private static void RunPublishedCommand(string command)
        {
            var clientId = CommandCallerContext.ClientId;
            MQTTUser? user = null;
            var service = MQTTServiceStartup.GetMqttService();
            if (service?.Sessions != null && !string.IsNullOrEmpty(clientId))
                service.Sessions.TryGetValue(clientId, out user);

            RunCommand(command, user?.UserName ?? "", clientId, replyToConsoleTopic: true);
        }

        /// <summary>
        /// The MQTT command path: the licence gate (only the licensing commands while the broker is
        /// blocked), then CommandController, which validates the text and dispatches it.
        /// </summary>
        private static void RunCommand(string command, string user, string clientId, bool replyToConsoleTopic)
        {
            var baseTopic = $"$SYS/{SystemDetector.DetectedOS}/Command";

            if (LicenseManager.IsMqttBlocked && !ActivationGate.IsCommandAllowedWhileBlocked(command))
            {
                var refusal = CommandResponseFormatter.FormatOutput(
                    ActivationGate.CommandRefusalReason,
                    false,
                    CommandResponseFormatter.ResolveEnvelopeCommandName(CommandResponseFormatter.TryExtractCommandName(command)),
                    CommandResponseFormatter.TryExtractRequestId(command));
                if (replyToConsoleTopic)
                    StationRuntime.SendCommandResponse(refusal);
                else
                    StationRuntime.SendMqttCommandReply(refusal, baseTopic);
                return;
            }

            if (!replyToConsoleTopic)
            {
                // Command line: the same permission gate the MQTT command topic applies.
                var mqttUser = MQTTUsers.GetUserByUsername(user);
                if (mqttUser == null || !PermissionRules.CheckPermission(OperationType.CommandCall, mqttUser, null, clientId))
                {
                    StationRuntime.SendMqttCommandReply(CommandResponseFormatter.FormatOutput(
                        $"Permission denied: user '{user}' is not allowed to execute CommandCall.", false,
                        CommandResponseFormatter.ResolveEnvelopeCommandName(CommandResponseFormatter.TryExtractCommandName(command)),
                        CommandResponseFormatter.TryExtractRequestId(command)), baseTopic);
                    return;
                }
            }

            using (CommandCallerContext.Use(clientId))
                CommandController.ProcessCloudCLICommand(command, baseTopic, user, clientId);
        }

        /// <summary>Prints the replies of commands typed on the command line.</summary>
        private static void AttachConsoleEcho()
        {
            if (Interlocked.Exchange(ref _consoleEchoAttached, 1) == 1)
                return;
            StationRuntime.onUpdateMqttCommandReplyTopic += (payload, _) =>
            {
                if (_terminalFlow.Value)
                    Console.Out.WriteLine(payload);
            };
        }

        private static bool Is(string arg, params string[] names)
            => names.Any(n => string.Equals(arg, n, StringComparison.OrdinalIgnoreCase));

        private static string? FirstSet(params string?[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
    }
}
