/*
 * Runs agent definitions end to end on the shared in-process broker, with the agent's LLM
 * connector aimed at the LLM stub. Each test first defines the connector and agent with LOT
 * commands and, if it publishes task requests, adds the permission rule and Growth tier. It then
 * talks to the agent over MQTT: it publishes on the task's request topic and waits for the
 * response, status or approval topics under the same task. RemoveAsync runs in a finally block and
 * undoes only what was added; _requestsAllowed records whether the rule and tier must be given
 * back.
 */
using System.Text.Json;
using TalroTix.Licensing;
using TalroTix.Routes.AI;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Agents;

/// <summary>
/// An agent defined in LOT on an LLM connector that points at the LLM stand-in, behind the activation gate
/// (InProcessBroker). MQTT clients may publish a task request only where a permission rule allows PublishSys on
/// the request topic; rules need the Growth tier, so the test takes it through the code's own test seam and
/// gives it back.
/// </summary>
[Collection("broker")]
public class AgentTests : IClassFixture<LlmStub>
{
    private const string Agent = "P6Agent";
    private const string Llm = "P6Llm";
    private const string Rule = "P6AllowAgentRequests";
    private readonly InProcessBroker _broker;
    private readonly LlmStub _llm;
    /// <summary>
    /// Set before the rule command runs, so RemoveAsync still deletes the rule and restores the
    /// Community tier even if adding the rule throws.
    /// </summary>
    private bool _requestsAllowed;

    public AgentTests(InProcessBroker broker, LlmStub llm) { _broker = broker; _llm = llm; }

    private Task<string> Command(string command) => _broker.CommandAsync(command);

    /// <summary>
    /// Builds the request body the agent reads, e.g. Request("hi") gives {"text":"hi"}.
    /// </summary>
    private static string Request(string text) => JsonSerializer.Serialize(new { text });

    /// <summary>
    /// Yields "" when the property is absent or not a string, e.g. {"status":5} gives "". This lets
    /// waits and assertions compare against "" instead of throwing.
    /// </summary>
    private static string Field(string json, string name) =>
        JsonDocument.Parse(json).RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Defines the connector first, because the agent names it. The tools and settings text is
    /// pasted verbatim as extra lines of the agent block, so an empty argument adds only a blank
    /// line. A second call with the same name is expected to redefine the agent.
    /// </summary>
    private async Task DefineAsync(string tools, string settings = "")
    {
        await Command($"""
            -addConnector DEFINE ROUTE {Llm} WITH TYPE LLM
                ADD LLM_CONFIG
                    WITH PROVIDER "compatible"
                    WITH MODEL "stub-model"
                    WITH BASE_URL "{_llm.BaseUrl}"
                    WITH API_SURFACE "chat_completions"
            """);
        var added = await Command($"""
            -addAgent DEFINE AGENT {Agent}
                USES LLM CONNECTOR {Llm}
                WITH DEFAULT_USER "root"
            {settings}
            {tools}
            """);
        Assert.Contains(Agent, added);
    }

    private async Task AllowTaskRequestsAsync()
    {
        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        _requestsAllowed = true;
        // The + wildcards match any agent name and any task id under $SYS/Calrorel/Agents. Only
        // the user root is allowed to publish there.
        var added = await Command($"""
            -addRule DEFINE RULE {Rule} WITH PRIORITY 100 FOR PublishSys TO TOPIC "$SYS/Calrorel/Agents/+/task/+/request"
                IF USER IS "root" THEN
                    ALLOW
                ELSE
                    DENY
            """);
        // The command answers JSON; a rule that was not stored would fail here, before any request
        // is sent.
        Assert.Contains("\"success\":true", added);
    }

    /// <summary>Takes away what the test added: the request rule (and the Growth tier), the agent, its connector.</summary>
    private async Task RemoveAsync()
    {
        // The flag is cleared before the commands run, so a second call does not remove the rule
        // or reset the tier again.
        if (_requestsAllowed)
        {
            _requestsAllowed = false;
            await Command("-removeRule " + Rule);
            LicenseManager.ApplyTierForTests(LicenseType.Community);
        }
        // The agent is removed before its connector, the reverse of the order DefineAsync adds
        // them.
        await Command("-removeAgent " + Agent);
        await Command("-removeConnector " + Llm);
    }

    [Fact]
    public async Task AgentAnswersATaskRequest_AndRunsTheToolCallTheModelAsksFor_WithinItsTopicScope()
    {
        await DefineAsync("""
                ADD TOOL "read_mqtt"
                    WITH TOPICS "p6/line/#"
            """);
        await AllowTaskRequestsAsync();
        try
        {
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync($"$SYS/Calrorel/Agents/{Agent}/#");
            // Both values are retained so read_mqtt can read them after publishing ends.
            // p6/line/temp lies inside the tool's grant; p6/other/temp lies outside it.
            await client.PublishAsync("p6/line/temp", "21.5", retain: true);
            await client.PublishAsync("p6/other/temp", "99.9", retain: true);
            // E.g. Topic("t1", "response") gives "$SYS/Calrorel/Agents/P6Agent/task/t1/response".
            string Topic(string task, string leaf) => $"$SYS/Calrorel/Agents/{Agent}/task/{task}/{leaf}";

            // A plain turn: the stand-in echoes the text; the task ends done.
            await client.PublishAsync(Topic("t1", "request"), Request("hello agent"));
            var reply = await client.WaitForAsync(Topic("t1", "response"), seconds: 30);
            Assert.Equal("You said: hello agent", Field(reply, "text"));
            // A task is done only after its status topic says so; the response alone does not show
            // that.
            await client.WaitForAsync(Topic("t1", "status"), s => Field(s, "status") == "done");

            // The model asks for read_mqtt on a topic in the grant: the tool runs and the model answers with its result.
            await client.PublishAsync(Topic("t2", "request"), Request("""call broker__read_mqtt {"topic":"p6/line/temp"}"""));
            reply = await client.WaitForAsync(Topic("t2", "response"), seconds: 30);
            Assert.Contains("21.5", Field(reply, "text"));

            // Outside the grant the scope gate refuses the call: the model sees the refusal, not the value.
            await client.PublishAsync(Topic("t3", "request"), Request("""call broker__read_mqtt {"topic":"p6/other/temp"}"""));
            reply = await client.WaitForAsync(Topic("t3", "response"), seconds: 30);
            // The refusal reaches the model as the tool result, so out_of_scope shows up in the
            // reply text.
            Assert.StartsWith("The tool result: broker__read_mqtt returned: out_of_scope", Field(reply, "text"));
        }
        finally
        {
            await RemoveAsync();
        }
    }

    [Fact]
    public async Task WriteToolWaitsForApprovalThenPublishes_AndIsRefusedOnceTheTaskBudgetIsSpent()
    {
        const string write = """
                ADD TOOL "write_mqtt"
                    WITH TOPICS "p6/out/#"
            """;
        await DefineAsync(write);
        await AllowTaskRequestsAsync();
        try
        {
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync($"$SYS/Calrorel/Agents/{Agent}/#");
            await client.SubscribeAsync("p6/out/#");
            string Topic(string task, string leaf) => $"$SYS/Calrorel/Agents/{Agent}/task/{task}/{leaf}";

            // A write needs approval: the task waits on /approval until an approver decides on /approval/decision.
            await client.PublishAsync(Topic("w1", "request"), Request("""call broker__write_mqtt {"topic":"p6/out/a","payload":"7"}"""));
            // The approval message carries the approvalId that the decision must echo back.
            var approval = await client.WaitForAsync(Topic("w1", "approval"), seconds: 30);
            await client.WaitForAsync(Topic("w1", "status"), s => Field(s, "status") == "input_required");
            // Nothing may reach p6/out/a while the approval is pending.
            Assert.DoesNotContain(client.Received, m => m.Topic == "p6/out/a");
            await client.PublishAsync(Topic("w1", "approval/decision"),
                JsonSerializer.Serialize(new { approvalId = Field(approval, "approvalId"), approved = true }));
            // This arrives only because the client subscribed to p6/out/# earlier.
            Assert.Equal("7", await client.WaitForAsync("p6/out/a", seconds: 30));
            await client.WaitForAsync(Topic("w1", "status"), s => Field(s, "status") == "done");

            // The same agent with a 20-token budget: the first model turn spends it and the task fails with budget_exhausted.
            await DefineAsync(write, """    WITH MAX_TOKENS "20" """);
            await client.PublishAsync(Topic("w2", "request"), Request("""call broker__write_mqtt {"topic":"p6/out/b","payload":"8"}"""));
            // The failure shows up in the status message's code field, not in its status field.
            await client.WaitForAsync(Topic("w2", "status"), s => Field(s, "code") == "budget_exhausted", seconds: 30);
            // The write never happened, so the budget was spent before any tool ran.
            Assert.DoesNotContain(client.Received, m => m.Topic == "p6/out/b");
        }
        finally
        {
            await RemoveAsync();
        }
    }

    [Fact]
    public async Task CallToAnUnknownAgentIsRefusedAsUnknownAgent()
    {
        // Calls the agent directly, without MQTT. P6Nobody is never defined anywhere.
        var reply = await AgentCalls.Shared.CallAsync("P6Nobody", "execute",
            new Dictionary<string, object> { ["task"] = "hello" }, "p6test");
        Assert.Contains("unknown_agent", reply);
    }

    [Fact]
    public async Task CallAgentOnAnAgentWhoseLlmConnectorIsMissingAnswersConnectorMissing()
    {
        // P6NoLlm is never defined. The test still expects the action's call to answer
        // connector_missing rather than unknown_agent.
        Assert.Contains("connector_missing", await Command("-addAgent DEFINE AGENT P6Orphan\n    USES LLM CONNECTOR P6NoLlm\n    WITH DEFAULT_USER \"root\""));
        // The action passes the agent's reply, bound to {result}, straight on as the payload of
        // p6/orphan/answer.
        Assert.Contains("\"success\":true", await Command("""
            -addAction DEFINE ACTION P6CallOrphan
            ON TOPIC "p6/orphan/ask" DO
                CALL AGENT "P6Orphan.execute"
                    WITH (task = "hello")
                    RETURN AS {result}
                PUBLISH TOPIC "p6/orphan/answer" WITH {result}
            """));
        try
        {
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync("p6/orphan/answer");
            await client.PublishAsync("p6/orphan/ask", "go");
            Assert.Equal("connector_missing", Field(await client.WaitForAsync("p6/orphan/answer", seconds: 20), "code"));
        }
        finally
        {
            // No connector was defined for P6Orphan, so only the action and the agent are removed.
            await Command("-removeAction P6CallOrphan");
            await Command("-removeAgent P6Orphan");
        }
    }

    [Fact]
    public async Task AgentSkillAndMemoryStoreCommandsAnswer()
    {
        // An agent with no tools is enough to check the listing and store commands.
        await DefineAsync("");
        try
        {
            Assert.Contains(Agent, await Command("-listAgents"));

            // The skill text has a header between --- lines with name and description, then the
            // body. -showSkill returns that body.
            var skill = "-addSkill ---\nname: p6-skill\ndescription: A test skill.\n---\nSay hello.";
            Assert.Contains("p6-skill", await Command(skill));
            Assert.Contains("p6-skill", await Command("-listSkills"));
            Assert.Contains("Say hello.", await Command("-showSkill p6-skill"));
            await Command("-removeSkill p6-skill");
            Assert.DoesNotContain("p6-skill", await Command("-listSkills"));

            Assert.Contains("\"success\":true", await Command("-listMemoryStores"));
        }
        finally
        {
            await RemoveAsync();
        }
    }
}
