/*
 * Runs the thing, panel and theme commands through DispatcherBrokerCommandExecutor as root against
 * the shared in-process broker. Their effects are observed through MQTT topics, the list and code
 * commands, PermissionRules and the store files. Each test adds what it needs under a P8-prefixed
 * name and removes it afterwards, mostly in finally blocks, since the broker collection is shared.
 * Tests that need panel rules raise the license tier to Growth and put Community back when done.
 * ThingStore is also checked directly against a file in a temp folder.
 */
using TalroTix.Capabilities;
using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.Rules;
using TalroTix.Tests.Support;
using TalroTix.Things;
using TalroTix.Users;
using TalroTix.Visus;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Things;

/// <summary>
/// Part 8's jobs behind the activation gate (things, panels, themes), through the command handlers
/// the command path calls (DispatcherBrokerCommandExecutor: the same spec lookup, owned-child guard and
/// write gate the MQTT command path and MCP deploy use).
/// </summary>
[Collection("broker")]
public class ThingsJobsTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public ThingsJobsTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    /// <summary>
    /// Each call builds a fresh executor without MCP caller context and logs success, message and
    /// errors, so a failing assertion shows the command's reply.
    /// </summary>
    private CommandResult Run(string command, string argument = "")
    {
        var r = new DispatcherBrokerCommandExecutor(useMcpCallerContext: false).Execute(command, argument, "root");
        _out.WriteLine($"{command}: {r.Success} {r.Message} {string.Join(" | ", r.Errors)}");
        return r;
    }

    /// <summary>
    /// A template with param limit defaulting to 80 and an action that publishes an alarm when temp
    /// exceeds the limit. {{path}} and {{limit}} are filled in per instance; {temp} is read at run
    /// time.
    /// </summary>
    private const string Template =
        "DEFINE THING TEMPLATE P8Sensor\n" +
        "    WITH PARAM limit 80\n" +
        "    WITH ACTION Overheat\n" +
        "    ON TOPIC \"{{path}}/temp\" DO\n" +
        "        SET \"temp\" WITH PAYLOAD AS DOUBLE\n" +
        "        IF {temp} > {{limit}} THEN\n" +
        "            PUBLISH TOPIC \"{{path}}/alarm\" WITH \"overheat \" + {temp}\n";

    [Fact]
    public async Task AddThing_ExpandsChildren_PublishesTree_ListsAndRemoves()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("$SYS/Calrorel/Things/#");
        await client.SubscribeAsync("P8Oven/#");

        // P8Oven nests a P8Sensor named inlet with limit overridden to 120.
        var add = Run("-addThing", Template + "\nDEFINE THING P8Oven\n    WITH THING inlet OF P8Sensor\n        WITH PARAM limit 120\n");
        Assert.True(add.Success, add.Message);
        await client.WaitForAsync("$SYS/Calrorel/Things/P8Oven", seconds: 10);
        // The expanded child action appears in the published tree as P8Oven_inlet_Overheat.
        Assert.Contains("P8Oven_inlet_Overheat", await client.WaitForAsync("$SYS/Calrorel/Things/P8Oven/tree", seconds: 10));
        Assert.Contains("\"name\":\"P8Oven\",\"kind\":\"root\"", Run("-listThings").Message);

        // The child action runs with the instance's own limit (120), not the template's default (80).
        await client.PublishAsync("P8Oven/inlet/temp", "100");
        // 100 is above the default 80 but below 120, while 130 is above both. The first alarm
        // therefore contains 130 only if the instance value was used.
        await client.PublishAsync("P8Oven/inlet/temp", "130");
        Assert.Contains("130", await client.WaitForAsync("P8Oven/inlet/alarm", seconds: 10));

        var rm = Run("-removeThing", "P8Oven");
        Assert.True(rm.Success, rm.Message);
        // The template is removed in its own step, and its result is not checked.
        Run("-removeThing", "P8Sensor");
        Assert.DoesNotContain("P8Oven", Run("-listThings").Message);
    }

    [Fact]
    public void AddThing_MissingParameter_IsRefusedWithDiagnostic()
    {
        // setpoint has no default and the instance supplies none, so expansion must fail.
        var add = Run("-addThing",
            "DEFINE THING TEMPLATE P8Valve\n    WITH PARAM setpoint\n    WITH ACTION Open\n    ON TOPIC \"{{path}}/open\" DO\n        PUBLISH TOPIC \"{{path}}/sp\" WITH \"{{setpoint}}\"\n" +
            "\nDEFINE THING P8Line\n    WITH THING v1 OF P8Valve\n");
        Assert.False(add.Success);
        Assert.Contains("required param \\u0027setpoint\\u0027 of \\u0027P8Valve\\u0027 is not supplied", add.Message);
        // A refused add leaves no part of the thing stored.
        Assert.DoesNotContain("P8Line", Run("-listThings").Message);
    }

    [Fact]
    public void ThingStore_SaveLeavesAStoreThatANewerBrokerWroteAfterLoad()
    {
        // A unique temp folder keeps this store file apart from the broker's own data.
        var path = Path.Combine(Path.GetTempPath(), "p8store-" + Guid.NewGuid().ToString("N"), ThingStore.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var store = new ThingStore(path);
        // Saving the state just loaded succeeds.
        Assert.True(store.Save(store.Load(), out _));

        // An encrypted store with a higher version is written behind the store's back after its
        // load.
        var newer = TalroTix.Helpers.AesOperation.EncryptString("{\"version\":2}");
        File.WriteAllText(path, newer);
        // Save refuses, and the file stays exactly as the newer writer left it.
        Assert.False(store.Save(ThingStoreState.Empty, out _));
        Assert.Equal(newer, File.ReadAllText(path));
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }
}

[Collection("broker")]
public class PanelThemeJobsTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public PanelThemeJobsTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    private CommandResult Run(string command, string argument = "")
    {
        var r = new DispatcherBrokerCommandExecutor(useMcpCallerContext: false).Execute(command, argument, "root");
        _out.WriteLine($"{command}: {r.Success} {r.Message} {string.Join(" | ", r.Errors)}");
        return r;
    }

    [Fact]
    public async Task AddPanel_PublishesRetainedPanelAndCatalog_InteractRunsItsAction()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("$Visu/#");
        await client.SubscribeAsync("$SYS/Calrorel/Visus/#");
        await client.SubscribeAsync("p8/panel/#");
        // A public, published panel with one button whose click publishes yes on p8/panel/clicked.
        var add = Run("-addPanel",
            "DEFINE PANEL P8Panel WITH VISIBILITY PUBLIC WITH STATE PUBLISHED\n" +
            "    ADD COMPONENT button \"go\"\n" +
            "        ON CLICK DO PUBLISH TOPIC \"p8/panel/clicked\" WITH \"yes\"\n");
        Assert.True(add.Success, add.Message + string.Join(" | ", add.Errors));
        try
        {
            // The predicate skips payloads on the panel topic until one containing surfaceUpdate
            // arrives, and that one must contain the button id.
            Assert.Contains("\"go\"", await client.WaitForAsync("$Visu/Public/P8Panel", p => p.Contains("surfaceUpdate"), seconds: 10));
            await client.WaitForAsync("$Visu/Catalog", p => p.Contains("P8Panel"), seconds: 10);
            await client.WaitForAsync("$SYS/Calrorel/Visus/P8Panel", seconds: 10);
            // The listing must report one or more published panels.
            Assert.Matches("Published [1-9][0-9]* panel", Run("-listPanels").Message);

            // A viewer of the panel clicks its button: the component's ON CLICK action runs.
            await using var viewer = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await viewer.SubscribeAsync("$Visu/Public/P8Panel");
            // A click goes to the panel's Interact subtopic named after the component, as JSON
            // with the action and its value.
            await viewer.PublishAsync("$Visu/Public/P8Panel/Interact/go", "{\"action\":\"click\",\"value\":1}");
            Assert.Equal("yes", await client.WaitForAsync("p8/panel/clicked", seconds: 10));

            // A state change reaches the stored source, which is what a restart reloads.
            Assert.True(Run("-updateVisuState", "P8Panel DRAFT").Success);
            // Parsing the source returned by -panelCode confirms that the stored state now reads
            // DRAFT.
            Assert.Equal(VisuState.Draft, LoTVParser.Parse(Run("-panelCode", "P8Panel").Message).Panel.State);
        }
        finally
        {
            Assert.True(Run("-removePanel", "P8Panel").Success);
        }
        // Removal clears the panel topic, seen as an empty payload.
        await client.WaitForAsync("$Visu/Public/P8Panel", p => string.IsNullOrEmpty(p), seconds: 10);
    }

    [Fact]
    public void RemovingAPanel_LeavesTheRulesOfAPanelNamedWithItsNameAndASuffix()
    {
        // The tier is raised before adding, and finally puts Community back so other tests see the
        // default.
        LicenseManager.ApplyTierForTests(LicenseType.Growth);   // panel rules need a tier with rules
        try
        {
            // P8Rule_B starts with P8Rule, so removing P8Rule must drop only the keys starting
            // Visu_P8Rule_U_ and keep those of P8Rule_B.
            Assert.True(Run("-addPanel", "DEFINE PANEL P8Rule_B WITH VISIBILITY PRIVATE WITH SHARE TO USER bob WITH STATE PUBLISHED\n    ADD COMPONENT button \"b\"\n").Success);
            Assert.True(Run("-addPanel", "DEFINE PANEL P8Rule WITH VISIBILITY PRIVATE WITH SHARE TO USER ann WITH STATE PUBLISHED\n    ADD COMPONENT button \"a\"\n").Success);
            Assert.True(Run("-removePanel", "P8Rule").Success);
            Assert.DoesNotContain(PermissionRules.CompiledScripts.Keys, k => k.StartsWith("Visu_P8Rule_U_"));
            Assert.Contains(PermissionRules.CompiledScripts.Keys, k => k.StartsWith("Visu_P8Rule_B_U_"));
        }
        finally
        {
            Run("-removePanel", "P8Rule_B");
            LicenseManager.ApplyTierForTests(LicenseType.Community);
        }
    }

    [Fact]
    public void PrivatePanel_ItsViewTopicIsRefusedToAnotherUser()
    {
        LicenseManager.ApplyTierForTests(LicenseType.Growth);   // panel rules need a tier with rules
        try
        {
            Assert.True(Run("-addPanel", "DEFINE PANEL P8Own WITH VISIBILITY PRIVATE WITH SHARE TO USER ann WITH STATE PUBLISHED\n    ADD COMPONENT button \"a\"\n").Success);
            // ann, the user the panel is shared to, may subscribe to its view topic under her
            // name.
            Assert.True(PermissionRules.CheckPermission(OperationType.Subscribe, new MQTTUser { UserName = "ann" }, "$Visu/Users/ann/P8Own", "c1"));
            // bob, who has no share, is refused the same topic.
            Assert.False(PermissionRules.CheckPermission(OperationType.Subscribe, new MQTTUser { UserName = "bob" }, "$Visu/Users/ann/P8Own", "c2"));
        }
        finally
        {
            Run("-removePanel", "P8Own");
            LicenseManager.ApplyTierForTests(LicenseType.Community);
        }
    }

    [Fact]
    public async Task AddTheme_PublishesTheTheme()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("$SYS/Calrorel/VoT/#");
        var add = Run("-addTheme", "DEFINE THEME \"P8Ocean\"\n    MODE \"light\"\n    SET PRIMARY_COLOR WITH \"#3b5bdb\"\n");
        Assert.True(add.Success, add.Message);
        try
        {
            // The theme is published under its name below $SYS/Calrorel/VoT/Themes, with the
            // colour value in it.
            var theme = await client.WaitForAsync("$SYS/Calrorel/VoT/Themes/P8Ocean", seconds: 10);
            _out.WriteLine(theme);
            Assert.Contains("#3b5bdb", theme);
            // The meta line at body indent, as the theme grammar writes it, sets the mode.
            Assert.Contains("\"mode\":\"light\"", theme);
            // The listing must report one or more published themes.
            Assert.Matches("Published [1-9][0-9]* theme", Run("-listThemes").Message);
        }
        finally
        {
            Assert.True(Run("-removeTheme", "P8Ocean").Success);
        }
        // Removal clears the theme topic, seen as an empty payload.
        await client.WaitForAsync("$SYS/Calrorel/VoT/Themes/P8Ocean", p => string.IsNullOrEmpty(p), seconds: 10);
    }

    [Fact]
    public async Task RemoveTheme_InAnotherLetterCase_ClearsTheAuthoredTopic()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("$SYS/Calrorel/VoT/Themes/#");
        Assert.True(Run("-addTheme", "DEFINE THEME \"P8Sand\"\n    SET PRIMARY_COLOR WITH \"#aa8800\"\n").Success);
        await client.WaitForAsync("$SYS/Calrorel/VoT/Themes/P8Sand", seconds: 10);
        // The name given in lower case still clears the topic under the casing the theme was
        // authored with.
        Assert.True(Run("-removeTheme", "p8sand").Success);
        await client.WaitForAsync("$SYS/Calrorel/VoT/Themes/P8Sand", p => string.IsNullOrEmpty(p), seconds: 10);
    }

    [Fact]
    public void ThemeFile_BlockThatFailsToParseAtStart_IsKeptWhenAThemeIsAdded()
    {
        // The theme file sits under bin in the broker data path. A block whose name lacks its
        // closing quote is appended to it, and Initialize then reloads the file as a start does.
        var file = Path.Combine(_broker.DataPath, "bin", "Vot.Themes");
        const string Broken = "DEFINE THEME \"P8Broken\n    SET PRIMARY_COLOR WITH \"#123456\"";
        File.AppendAllText(file, Environment.NewLine + Environment.NewLine + Broken);
        TalroTix.VoT.ThemeHandler.Initialize();   // the load a start runs
        try
        {
            // Adding another theme rewrites the file.
            Assert.True(Run("-addTheme", "DEFINE THEME \"P8Kept\"\n    SET PRIMARY_COLOR WITH \"#654321\"\n").Success);
            // The unparsed block text survives the rewrite unchanged.
            Assert.Contains(Broken, File.ReadAllText(file));
        }
        finally
        {
            // Removing all themes clears both the added theme and the broken block from the shared
            // broker.
            Run("-removeAllThemes");
        }
    }
}
