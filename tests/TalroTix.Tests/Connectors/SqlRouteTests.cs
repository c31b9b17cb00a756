/*
 * Runs POSTGRESQL, MARIADB and CRATEDB routes against real databases through MQTT. A Db record
 * bundles the parsed connection settings with a factory for an unopened driver connection;
 * Postgres and MariaDb build it, and Reachable returns null when the server cannot be opened,
 * which makes the test return without asserting. Sql executes setup and cleanup statements
 * directly, and Route renders the route definition from a Db. Each test drops and creates its own
 * table, adds the route, checks the connection, drives it over MQTT, then removes the route and
 * drops the table in finally.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;
using Npgsql;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Connectors;

/// <summary>
/// POSTGRESQL and MARIADB routes against the Debian servers .ci/run starts. Connection settings come from
/// TALROTIX_TEST_PG / TALROTIX_TEST_MARIADB (driver connection strings: Server/Host, Port, Database, User, Password);
/// a test returns early when its variable is unset or the server does not answer.
/// </summary>
[Collection("broker")]
public class SqlRouteTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public SqlRouteTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    /// <summary>
    /// Open returns a new, unopened connection on every call; callers open it and dispose it.
    /// </summary>
    private record Db(string Type, string Host, int Port, string Database, string User, string Password, Func<DbConnection> Open);

    private Db? Postgres()
    {
        var cs = Environment.GetEnvironmentVariable("TALROTIX_TEST_PG");
        if (string.IsNullOrEmpty(cs)) { _out.WriteLine("TALROTIX_TEST_PG unset: skipped"); return null; }
        var b = new NpgsqlConnectionStringBuilder(cs);
        // The null-forgiving operators let a connection string that lacks host, database, user or
        // password through as null values.
        return Reachable(new Db("POSTGRESQL", b.Host!, b.Port, b.Database!, b.Username!, b.Password!, () => new NpgsqlConnection(cs)));
    }

    private Db? MariaDb()
    {
        var cs = Environment.GetEnvironmentVariable("TALROTIX_TEST_MARIADB");
        if (string.IsNullOrEmpty(cs)) { _out.WriteLine("TALROTIX_TEST_MARIADB unset: skipped"); return null; }
        var b = new MySqlConnectionStringBuilder(cs);
        // The MySql builder's Port is unsigned, hence the cast to int.
        return Reachable(new Db("MARIADB", b.Server, (int)b.Port, b.Database, b.UserID, b.Password, () => new MySqlConnection(cs)));
    }

    private Db? Reachable(Db db)
    {
        // Opening once and disposing straight away is only a reachability probe. Any exception,
        // including a bad connection string, makes the calling test return early and pass without
        // asserting.
        try { using var c = db.Open(); c.Open(); return db; }
        catch (Exception e) { _out.WriteLine($"{db.Type} not reachable, skipped: {e.Message}"); return null; }
    }

    private static void Sql(Db db, string sql)
    {
        // Each statement gets its own connection, so setup and cleanup do not depend on any
        // connection the route holds.
        using var c = db.Open();
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The password is a separate parameter so BadPassword can put a wrong one into an otherwise
    /// valid definition. Events are appended as raw definition text, and an empty events string
    /// gives a route with only its SQL_CONFIG.
    /// </summary>
    private static string Route(Db db, string name, string password, string events) => $"""
        DEFINE ROUTE {name} WITH TYPE {db.Type}
            ADD SQL_CONFIG
                WITH SERVER "{db.Host}"
                WITH PORT {db.Port}
                WITH DATABASE "{db.Database}"
                WITH USERNAME "{db.User}"
                WITH PASSWORD "{password}"
                WITH CONNECTION_TIMEOUT 5
        {events}
        """;

    /// <summary>
    /// The Postgres and MariaDB facts share one body each through StoreAndPoll and BadPassword,
    /// which differ only in the Db they are given.
    /// </summary>
    [Fact]
    public Task PostgresRoute_StoresRows_PublishesScheduledQuery_AndAnswersCheck() => StoreAndPoll(Postgres());

    [Fact]
    public Task MariaDbRoute_StoresRows_PublishesScheduledQuery_AndAnswersCheck() => StoreAndPoll(MariaDb());

    [Fact]
    public Task PostgresRoute_BadPassword_GetsTheRouteError() => BadPassword(Postgres());

    [Fact]
    public Task MariaDbRoute_BadPassword_GetsTheRouteError() => BadPassword(MariaDb());

    /// <summary>CRATEDB speaks PostgreSQL's wire protocol: against PostgreSQL it stores and polls as far as the SQL both share.</summary>
    [Fact]
    public async Task CrateDbRoute_OverPostgresWireProtocol_StoresAndPublishesScheduledRows()
    {
        var db = Postgres();
        if (db == null) return;
        Sql(db, "DROP TABLE IF EXISTS p5_crate");
        Sql(db, "CREATE TABLE p5_crate (id VARCHAR(20), t DOUBLE PRECISION)");
        // CRATEDB takes a CRATEDB_CONFIG with HOST rather than SQL_CONFIG with SERVER, so this
        // test writes its definition itself. The {"{id}"} pieces emit literal {id} and {t}
        // placeholders filled from the payload.
        var added = RouteHandler.AddRoute($"""
            DEFINE ROUTE P5Crate WITH TYPE CRATEDB
                ADD CRATEDB_CONFIG
                    WITH HOST "{db.Host}"
                    WITH PORT {db.Port}
                    WITH DATABASE "{db.Database}"
                    WITH USERNAME "{db.User}"
                    WITH PASSWORD "{db.Password}"
                ADD EVENT StoreRow
                    WITH SOURCE_TOPIC "p5/crate/in"
                    WITH QUERY "INSERT INTO p5_crate (id, t) VALUES ('{"{id}"}', {"{t}"})"
                ADD EVENT PollRows
                    WITH DESTINATION_TOPIC "p5/crate/rows"
                    WITH EVERY 1 SECONDS
                    WITH QUERY "SELECT id, t FROM p5_crate"
            """);
        try
        {
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            var check = RouteHandler.CheckRouteConnection("P5Crate");
            Assert.True(check.Success, check.Message);
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync("p5/crate/rows");
            await client.PublishAsync("p5/crate/in", "{\"id\":\"c1\",\"t\":7.25}");
            // The predicate skips polls that ran before the insert, which return no c1 row.
            var rows = await ConnectorTestKit.WithSecondTicks(() => client.WaitForAsync("p5/crate/rows", p => p.Contains("c1"), seconds: 15));
            _out.WriteLine(rows);
            Assert.Contains("7.25", rows);
        }
        finally
        {
            RouteHandler.RemoveRoute("P5Crate");
            Sql(db, "DROP TABLE IF EXISTS p5_crate");
        }
    }

    private async Task StoreAndPoll(Db? db)
    {
        if (db == null) return;
        // For POSTGRESQL this gives route P5POSTGRESQL, table p5_postgresql and topics under
        // p5/postgresql.
        var name = "P5" + db.Type;
        var table = "p5_" + db.Type.ToLowerInvariant();
        Sql(db, $"DROP TABLE IF EXISTS {table}");
        Sql(db, $"CREATE TABLE {table} (id VARCHAR(20), t DOUBLE PRECISION)");
        var topic = "p5/" + db.Type.ToLowerInvariant();
        var added = RouteHandler.AddRoute(Route(db, name, db.Password, $"""
                ADD EVENT StoreRow
                    WITH SOURCE_TOPIC "{topic}/in"
                    WITH QUERY "INSERT INTO {table} (id, t) VALUES ('{"{id}"}', {"{t}"})"
                ADD EVENT PollRows
                    WITH DESTINATION_TOPIC "{topic}/rows"
                    WITH EVERY 1 SECONDS
                    WITH QUERY "SELECT id, t FROM {table} ORDER BY id"
            """));
        try
        {
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            var check = RouteHandler.CheckRouteConnection(name);
            Assert.True(check.Success, check.Message);

            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync(topic + "/rows");
            // The id o'k puts a single quote inside the quoted '{id}' literal of the INSERT, and
            // the test requires that row to be stored and polled back.
            await client.PublishAsync(topic + "/in", "{\"id\":\"o'k\",\"t\":21.5}");
            // PollRows publishes every second whether or not rows exist, so the wait holds out for
            // a poll that includes the new row.
            var rows = await ConnectorTestKit.WithSecondTicks(() => client.WaitForAsync(topic + "/rows", p => p.Contains("o'k"), seconds: 15));
            _out.WriteLine(rows);
            Assert.Contains("21.5", rows);
        }
        finally
        {
            RouteHandler.RemoveRoute(name);
            Sql(db, $"DROP TABLE IF EXISTS {table}");
        }
    }

    /// <summary>A route whose database is up stores every message of a burst sent right after it is added.</summary>
    [Fact]
    public async Task PostgresRoute_StoresABurstSentRightAfterItIsAdded()
    {
        var db = Postgres();
        if (db == null) return;
        Sql(db, "DROP TABLE IF EXISTS p5_burst");
        Sql(db, "CREATE TABLE p5_burst (id VARCHAR(20))");
        var added = RouteHandler.AddRoute(Route(db, "P5Burst", db.Password, """
                ADD EVENT StoreRow
                    WITH SOURCE_TOPIC "p5/burst/in"
                    WITH QUERY "INSERT INTO p5_burst (id) VALUES ('{id}')"
            """));
        try
        {
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            // The five messages are published right after AddRoute returns, with no wait for the
            // route to connect first.
            for (var i = 0; i < 5; i++) await client.PublishAsync("p5/burst/in", $"{{\"id\":\"b{i}\"}}");
            long count = 0;
            // Counts rows every 200 ms for up to ten seconds and stops as soon as five are in the
            // table.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); count < 5 && DateTime.UtcNow < deadline; await Task.Delay(200))
            {
                using var c = db.Open();
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM p5_burst";
                count = Convert.ToInt64(cmd.ExecuteScalar());
            }
            // Exactly five means no message of the burst was lost or stored twice.
            Assert.Equal(5, count);
        }
        finally
        {
            RouteHandler.RemoveRoute("P5Burst");
            Sql(db, "DROP TABLE IF EXISTS p5_burst");
        }
    }

    /// <summary>
    /// Synchronous, but it returns Task so the two bad-password facts can be expression-bodied like
    /// the store-and-poll ones.
    /// </summary>
    private Task BadPassword(Db? db)
    {
        if (db == null) return Task.CompletedTask;
        var name = "P5Bad" + db.Type;
        var added = RouteHandler.AddRoute(Route(db, name, "wrong-password", ""));
        try
        {
            // Adding the route succeeds even with a wrong password, so the failure has to show in
            // CheckRouteConnection, as a result whose message mentions auth in any case.
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            var check = RouteHandler.CheckRouteConnection(name);
            _out.WriteLine(check.Message);
            Assert.False(check.Success);
            Assert.Contains("auth", check.Message, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            RouteHandler.RemoveRoute(name);
        }
        return Task.CompletedTask;
    }
}
