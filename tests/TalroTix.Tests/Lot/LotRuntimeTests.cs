/*
 * Drives LOT end to end through the hosted broker. Each test registers an action, model or rule by
 * publishing a command on $SYS/Calrorel/Command, sends input over MQTT and waits for the published
 * output. A finally block then removes the entity so later tests on the shared broker start clear.
 * CommandAsync opens a fresh client per command and reads the JSON reply from a per-client output
 * topic. AddAsync asserts that reply's success flag, and RunOnceAsync wraps the add, publish, wait
 * and remove cycle for actions with a single output. Tests in the broker collection share one
 * broker instance, and xUnit does not run them in parallel with each other.
 */
using System.Text.Json;
using MQTTnet;
using TalroTix.Licensing;
using TalroTix.Schedulers;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Lot;

/// <summary>
/// LOT behind the activation gate, in the hosted broker: entities are added with the broker commands
/// (-addAction, -addModel, -addRule) on $SYS/Calrorel/Command and removed again afterwards.
/// </summary>
[Collection("broker")]
public class LotRuntimeTests
{
    /// <summary>
    /// Shared broker fixture injected by xUnit; every client connects to its MqttPort.
    /// </summary>
    private readonly InProcessBroker _broker;

    public LotRuntimeTests(InProcessBroker broker) => _broker = broker;

    /// <summary>
    /// Sends a command and returns its reply envelope. The reply topic is subscribed by its exact name:
    /// the broker refuses root a '#' filter under $SYS/Calrorel/Command/Output.
    /// </summary>
    private async Task<JsonElement> CommandAsync(string command)
    {
        // Eight hex characters of a new GUID make the client id unique per call, so the reply
        // topic, which ends in that id, carries only this command's answer.
        var clientId = "lot-" + Guid.NewGuid().ToString("N")[..8];
        var replyTopic = "$SYS/Calrorel/Command/Output/" + clientId;
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort, clientId: clientId);
        // The subscription is made before the command is published, so the reply cannot arrive
        // unheard.
        await client.SubscribeAsync(replyTopic);
        await client.PublishAsync("$SYS/Calrorel/Command", command);
        // Waits up to 20 seconds for the reply; Clone copies the root out of the JsonDocument so
        // it stays usable after the using disposes the document on return.
        using var reply = JsonDocument.Parse(await client.WaitForAsync(replyTopic, seconds: 20));
        return reply.RootElement.Clone();
    }

    private async Task AddAsync(string command)
    {
        var reply = await CommandAsync(command);
        // The whole reply is the assertion message, so a refused command shows the broker's
        // reason.
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
    }

    /// <summary>
    /// Joins LOT source lines with \n, the separator the LOT snippets use.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join("\n", lines);

    /// <summary>Adds an action on lot/{name}/in, sends it the payload and returns what it publishes on lot/{name}/out.</summary>
    private async Task<string> RunOnceAsync(string name, string payload, params string[] body)
    {
        // The output subscription exists before the action is added, so the first output cannot be
        // missed.
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync($"lot/{name}/out");
        // The collection expression splices the body lines after the header; the command word
        // shares the first line with DEFINE ACTION.
        await AddAsync(Lines([$"-addAction DEFINE ACTION {name}", $"ON TOPIC \"lot/{name}/in\" DO", .. body]));
        try
        {
            await client.PublishAsync($"lot/{name}/in", payload);
            return await client.WaitForAsync($"lot/{name}/out");
        }
        finally
        {
            // Runs even when the wait times out, so a failing test does not leave the action
            // registered on the shared broker.
            await CommandAsync("-removeAction " + name);
        }
    }

    [Fact]
    public async Task TopicActionRunsOnItsTopicAndPublishesItsResult()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        // sensors/# covers the processed output topic the action publishes to.
        await client.SubscribeAsync("sensors/#");
        // TOPIC POSITION 2 takes the second level of the trigger topic. For sensors/s7/data that
        // is s7, so output goes to sensors/s7/processed, and 21 read as DOUBLE times 2 gives 42.
        await AddAsync(Lines("-addAction DEFINE ACTION LotTopicJob",
            "ON TOPIC \"sensors/+/data\" DO",
            "    SET v TO PAYLOAD AS DOUBLE",
            "    PUBLISH TOPIC \"sensors/\" + TOPIC POSITION 2 + \"/processed\" WITH {v} * 2"));
        try
        {
            await client.PublishAsync("sensors/s7/data", "21");
            Assert.Equal("42", await client.WaitForAsync("sensors/s7/processed"));
        }
        finally
        {
            await CommandAsync("-removeAction LotTopicJob");
        }
    }

    [Fact]
    public async Task EveryActionRunsOnTheTimer()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("lot/every/tick");
        await AddAsync(Lines("-addAction DEFINE ACTION LotEveryJob",
            "ON EVERY 1 SECONDS DO",
            "    PUBLISH TOPIC \"lot/every/tick\" WITH \"tick\""));
        try
        {
            // Program.Main schedules EverySecondChange every second with Coravel; the hosted test broker
            // does not start that scheduler, so the test ticks the same job once a second.
            using var cts = new CancellationTokenSource();
            // Calls the every-second job until cancelled. Task.Delay gets no token, so after
            // Cancel the loop can run up to one more second before it exits.
            var ticker = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    await new EverySecondChange().Invoke();
                    await Task.Delay(1000);
                }
            });
            try
            {
                // Ten seconds leaves room for several one-second ticks before the wait fails.
                Assert.Equal("tick", await client.WaitForAsync("lot/every/tick", seconds: 10));
            }
            finally
            {
                // Awaiting the ticker after Cancel makes sure its loop has ended before the outer
                // finally removes the action.
                cts.Cancel();
                await ticker;
            }
        }
        finally
        {
            await CommandAsync("-removeAction LotEveryJob");
        }
    }

    [Fact]
    public async Task ModelPublishesItsModelTopicWhenItsTriggerArrives()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("lot/model/#");
        // The model publishes its whole object as JSON on its model topic. temperature is the
        // trigger field, fed from lot/model/temp, and status has a constant default.
        await AddAsync(Lines("-addModel DEFINE MODEL LotModelJob WITH TOPIC \"lot/model/data\"",
            "    ADD DOUBLE \"temperature\" WITH TOPIC \"lot/model/temp\" AS TRIGGER",
            "    ADD STRING \"status\" WITH \"ok\""));
        try
        {
            // A trigger value of 21.5 must produce an object whose temperature is 21.5 and whose
            // status keeps its default of ok.
            await client.PublishAsync("lot/model/temp", "21.5");
            using var model = JsonDocument.Parse(await client.WaitForAsync("lot/model/data"));
            Assert.Equal(21.5, model.RootElement.GetProperty("temperature").GetDouble());
            Assert.Equal("ok", model.RootElement.GetProperty("status").GetString());
        }
        finally
        {
            await CommandAsync("-removeModel LotModelJob");
        }
    }

    [Fact]
    public async Task ModelRunsWhenItsStoredStringFieldIsNull()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("lot/modelnull/data");
        await AddAsync(Lines("-addModel DEFINE MODEL LotModelNullJob WITH TOPIC \"lot/modelnull/data\"",
            "    ADD DOUBLE \"temperature\" WITH TOPIC \"lot/modelnull/temp\" AS TRIGGER",
            "    ADD STRING \"status\" WITH \"ok\""));
        try
        {
            // The stored model holds a cleared status.
            await client.PublishAsync("lot/modelnull/data", "{\"status\":null}");
            // Receiving that publish back shows the broker has routed the null-status object
            // before the trigger is sent.
            await client.WaitForAsync("lot/modelnull/data");
            await client.PublishAsync("lot/modelnull/temp", "21.5");
            // The predicate passes over model-topic messages without temperature, such as the
            // null-status object, and accepts only one the model produced after the trigger.
            using var model = JsonDocument.Parse(await client.WaitForAsync("lot/modelnull/data", p => p.Contains("temperature")));
            Assert.Equal(21.5, model.RootElement.GetProperty("temperature").GetDouble());
        }
        finally
        {
            await CommandAsync("-removeModel LotModelNullJob");
        }
    }

    [Fact]
    public async Task PublishRuleRefusesWhatItDenies()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("lot/rule/#");
        // Community allows no rules: the test takes a tier that does, through the code's own seam.
        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        try
        {
            // The rule applies to publishes under lot/rule/secret/. The test expects the secret
            // publish to be dropped, so the test client's user must take the DENY branch.
            await AddAsync(Lines("-addRule DEFINE RULE LotDenyJob WITH PRIORITY 100 FOR Publish TO TOPIC \"lot/rule/secret/#\"",
                "    IF USER IS \"root\" THEN",
                "        DENY",
                "    ELSE",
                "        ALLOW"));
            await client.PublishAsync("lot/rule/secret/a", "hidden");
            await client.PublishAsync("lot/rule/open/a", "shown");
            // The open message is published second; waiting for it and then pausing 300 ms gives
            // the secret message time to show up had the rule let it through.
            await client.WaitForAsync("lot/rule/open/a");
            await Task.Delay(300);
            Assert.DoesNotContain(client.Received, m => m.Topic == "lot/rule/secret/a");
        }
        finally
        {
            await CommandAsync("-removeRule LotDenyJob");
            LicenseManager.ApplyTierForTests(LicenseType.Community);
        }
    }

    [Fact]
    public async Task TryCatchForEachAndWhileRun()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("lot/flow/#");
        // Trace for the payload below: values 1, 2 and 3 sum to 6, and the WHILE counts i from 0
        // to 5, so loops carries 6,5. "abc" AS INT fails, so the no-error publish is skipped and
        // CATCH publishes the error message.
        await AddAsync(Lines("-addAction DEFINE ACTION LotFlowJob",
            "ON TOPIC \"lot/flow/in\" DO",
            "    SET total TO 0",
            "    FOR EACH n IN PAYLOAD.values",
            "        SET total TO {total} + {n}",
            "    SET i TO 0",
            "    WHILE {i} < 5",
            "        SET i TO {i} + 1",
            "    PUBLISH TOPIC \"lot/flow/loops\" WITH {total} + \",\" + {i}",
            "    TRY",
            "        SET bad TO PAYLOAD.name AS INT",
            "        PUBLISH TOPIC \"lot/flow/try\" WITH \"no error\"",
            "    CATCH",
            "        PUBLISH TOPIC \"lot/flow/try\" WITH \"caught: \" + ERROR.MESSAGE"));
        try
        {
            await client.PublishAsync("lot/flow/in", "{\"values\":[1,2,3],\"name\":\"abc\"}");
            Assert.Equal("6,5", await client.WaitForAsync("lot/flow/loops"));
            Assert.StartsWith("caught: ", await client.WaitForAsync("lot/flow/try"));
        }
        finally
        {
            await CommandAsync("-removeAction LotFlowJob");
        }
    }

    [Fact]
    public async Task ValidateCommandsAnswerThroughTheCommandPath()
    {
        // One minimal valid action is used three ways: as written, with DO removed, and wrapped in
        // a notebook cell.
        var good = Lines("DEFINE ACTION LotValidateJob", "ON TOPIC \"lot/v\" DO", "    PUBLISH TOPIC \"lot/w\" WITH PAYLOAD");

        var lot = await CommandAsync("-validateLot " + good);
        Assert.True(lot.GetProperty("data").GetProperty("valid").GetBoolean(), lot.ToString());

        // Removing DO breaks the trigger line; the reply must be invalid, and its first diagnostic
        // must carry code LOT1001.
        var bad = await CommandAsync("-validateLot " + good.Replace(" DO", ""));
        Assert.False(bad.GetProperty("data").GetProperty("valid").GetBoolean(), bad.ToString());
        Assert.Equal("LOT1001", bad.GetProperty("data").GetProperty("diagnostics")[0].GetProperty("code").GetString());

        // The notebook form serializes an array holding one cell with the same source; the reply
        // must be valid and count one entity.
        var notebook = JsonSerializer.Serialize(new[] { new { kind = 2, language = "lot", value = good } });
        var nb = await CommandAsync("-validateLotnb " + notebook);
        Assert.True(nb.GetProperty("data").GetProperty("valid").GetBoolean(), nb.ToString());
        Assert.Equal(1, nb.GetProperty("data").GetProperty("entities").GetInt32());
    }

    [Fact]
    public async Task JsonMemberSetAppliesItsFilter()
    {
        // The regex filter keeps the matching part of abc123, so r.x becomes 123. The assignment
        // target here is a JSON member rather than a plain variable.
        Assert.Equal("123", await RunOnceAsync("LotJsonFilterJob", "abc123",
            "    SET r AS OBJECT = {}",
            "    SET r.x = FILTER PAYLOAD USING REGEX \"[0-9]+\"",
            "    PUBLISH TOPIC \"lot/LotJsonFilterJob/out\" WITH r.x"));
    }

    [Fact]
    public async Task EncodeOfBytesGivesTheirExactBase64()
    {
        // Round trip: the published text must equal the literal exactly, so ENCODE has to work on
        // the raw bytes.
        Assert.Equal("aGVsbG8=", await RunOnceAsync("LotEncodeBytesJob", "x",
            "    SET raw TO BYTES FROM BASE64 \"aGVsbG8=\"",
            "    PUBLISH TOPIC \"lot/LotEncodeBytesJob/out\" WITH ENCODE {raw} TO BASE64"));
    }

    [Fact]
    public async Task StringLiteralMayEndInAnEscapedQuote()
    {
        // The raw string keeps the backslashes, so the LOT source contains literals that end in an
        // escaped quote; with payload hi the output is say "hi".
        Assert.Equal("say \"hi\"", await RunOnceAsync("LotQuoteJob", "hi",
            """
                PUBLISH TOPIC "lot/LotQuoteJob/out" WITH "say \"" + PAYLOAD + "\""
            """));
    }

    [Fact]
    public async Task TimestampCastKeepsItsCustomFormat()
    {
        // Each form parses 2025-01-02 03:04 with the custom format, adds 60 and must publish 03:05
        // in that same format. The + 60 therefore counts seconds, and the format survives the
        // arithmetic.
        Assert.Equal("2025-01-02 03:05", await RunOnceAsync("LotPayloadTimeJob", "2025-01-02 03:04",
            "    PUBLISH TOPIC \"lot/LotPayloadTimeJob/out\" WITH PAYLOAD AS TIMESTAMP \"yyyy-MM-dd HH:mm\" + 60"));
        // Same cast applied to the JSON member t of the payload.
        Assert.Equal("2025-01-02 03:05", await RunOnceAsync("LotJsonTimeJob", "{\"t\":\"2025-01-02 03:04\"}",
            "    PUBLISH TOPIC \"lot/LotJsonTimeJob/out\" WITH GET JSON \"t\" TO PAYLOAD AS TIMESTAMP \"yyyy-MM-dd HH:mm\" + 60"));
        // Same cast applied to the value read back from the action's own input topic with GET
        // TOPIC.
        Assert.Equal("2025-01-02 03:05", await RunOnceAsync("LotGetTimeJob", "2025-01-02 03:04",
            "    PUBLISH TOPIC \"lot/LotGetTimeJob/out\" WITH GET TOPIC \"lot/LotGetTimeJob/in\" AS TIMESTAMP \"yyyy-MM-dd HH:mm\" + 60"));
    }

    [Fact]
    public async Task TopicAggregateCountsACachedRetainedTopicOnce()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("lot/agg/sum");
        // The action fires on any lot/agg/in/+ topic and publishes the sum over that same pattern.
        await AddAsync(Lines("-addAction DEFINE ACTION LotAggregateJob",
            "ON TOPIC \"lot/agg/in/+\" DO",
            "    PUBLISH TOPIC \"lot/agg/sum\" WITH SUM OF TOPIC \"lot/agg/in/+\""));
        try
        {
            // The retained trigger is both in the topic cache and in the retained store.
            await client.PublishAsync("lot/agg/in/a", "5", retain: true);
            // With one topic holding 5 the sum must be 5; counting the topic once from the cache
            // and again from the retained store would give 10.
            Assert.Equal("5", await client.WaitForAsync("lot/agg/sum"));
        }
        finally
        {
            await CommandAsync("-removeAction LotAggregateJob");
            // An empty retained payload clears the retained message, so the value does not carry
            // into later tests on the shared broker.
            await client.PublishAsync("lot/agg/in/a", "", retain: true);
        }
    }
}
