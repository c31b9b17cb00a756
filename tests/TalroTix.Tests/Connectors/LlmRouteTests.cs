/*
 * Starts the stub LLM server project as a separate dotnet process on a free port and waits for its
 * start-up line. It then defines an LLM route pointing at that server and a LOT action that calls
 * the route and publishes the answer. Publishing to the action's topic must produce an answer that
 * contains the prompt text. Output and error lines from the process are collected concurrently,
 * both to detect readiness and to report why start-up failed. The finally block removes the action
 * before the route it calls, then kills the process tree.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using TalroTix.Actions;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Connectors;

[Collection("broker")]
public class LlmRouteTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public LlmRouteTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    /// <summary>
    /// Walks up from the test binary's folder until it finds a folder holding stubs/LlmServer. If
    /// no such folder exists, it returns a fixed fallback path.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "LlmServer"))) dir = dir.Parent;
        return dir?.FullName ?? "/work/main";
    }

    /// <summary>A LOT action's CALL LLM goes through an LLM route to the OpenAI-compatible stand-in (stubs/LlmServer) on 127.0.0.1.</summary>
    [Fact]
    public async Task LlmRoute_AnswersACallLlmThroughTheStandIn()
    {
        var port = BrokerProcess.FreePort();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument separately, so a project path with spaces stays whole.
        // The value after "--" goes to the server program as its port.
        foreach (var a in new[] { "run", "--no-restore", "--project", Path.Combine(RepoRoot(), "stubs", "LlmServer"), "--", port.ToString() })
            info.ArgumentList.Add(a);
        using var llm = Process.Start(info)!;
        var lines = new ConcurrentQueue<string>();
        // These handlers run on thread-pool threads, which is why a ConcurrentQueue is used. A
        // null Data marks the end of the stream and is skipped.
        llm.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        llm.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        llm.BeginOutputReadLine();
        llm.BeginErrorReadLine();
        try
        {
            var up = Stopwatch.StartNew();
            while (!lines.Any(l => l.Contains("LLM stub")) && !llm.HasExited && up.Elapsed < TimeSpan.FromSeconds(90)) await Task.Delay(100);
            Assert.True(lines.Any(l => l.Contains("LLM stub")), "LLM stand-in did not start: " + string.Join("\n", lines));

            var route = RouteHandler.AddRoute($"""
                DEFINE ROUTE P5Llm WITH TYPE LLM
                    ADD LLM_CONFIG
                        WITH PROVIDER "compatible"
                        WITH MODEL "stub-model"
                        WITH BASE_URL "http://127.0.0.1:{port}/v1"
                        WITH API_SURFACE "chat_completions"
                """);
            Assert.True(route.Success, route.Message + " " + string.Join(" | ", route.Errors));
            var action = ActionHandler.AddAction("""
                DEFINE ACTION P5AskLlm
                ON TOPIC "p5/llm/ask" DO
                    CALL LLM "P5Llm.generate"
                        WITH (prompt = "hello from p5")
                        RETURN AS {answer}
                    PUBLISH TOPIC "p5/llm/answer" WITH {answer}
                """);
            Assert.True(action.Success, action.Message + " " + string.Join(" | ", action.Errors));

            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync("p5/llm/answer");
            await client.PublishAsync("p5/llm/ask", "go");
            var answer = await client.WaitForAsync("p5/llm/answer", seconds: 20);
            _out.WriteLine(answer);
            Assert.Contains("hello from p5", answer);
        }
        finally
        {
            ActionHandler.RemoveAction("P5AskLlm");
            RouteHandler.RemoveRoute("P5Llm");
            // entireProcessTree also ends any child process that dotnet run launched, so the
            // server does not outlive the test.
            if (!llm.HasExited) llm.Kill(entireProcessTree: true);
        }
    }
}
