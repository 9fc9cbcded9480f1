/*
 * The hub as Program starts it: schema and seed data, logging, API documentation, the UI
 * placeholder, stopping.
 */
using System.Net;
using Microsoft.Data.Sqlite;

namespace MibeNex.Tests;

/// <summary>
/// One hub process is started for the whole class through the Hub fixture and shared by its tests,
/// so these tests only read from it; the tests that stop or break a hub start their own.
/// </summary>
public sealed class HostTests : IClassFixture<HostTests.Hub>
{
    /// <summary>
    /// xUnit creates this once for the class and disposes it after the last test, which kills the
    /// shared hub.
    /// </summary>
    public sealed class Hub : IDisposable
    {
        public HubProcess Process { get; } = new();
        public void Dispose() => Process.Dispose();
    }

    private readonly HubProcess _hub;

    public HostTests(Hub hub) => _hub = hub.Process;

    [Fact]
    public void Start_migrates_the_whole_schema_with_the_predefined_tags_and_logs_through_serilog()
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_hub.DataDirectory, "MibeNex.db")}");
        connection.Open();
        // The underscores are escaped because '_' is a LIKE wildcard: without ESCAPE, '__%' would
        // match every name of two or more characters and drop all tables. sqlite_sequence is
        // SQLite's own table for AUTOINCREMENT counters.
        var tables = Query(connection, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name <> 'sqlite_sequence'");
        Assert.Equal(25, tables.Count);
        Assert.Contains("UserEntity", tables);
        Assert.Contains("GenericResourceEntity", tables);
        Assert.Contains("ConfigStoreEntity", tables);
        Assert.Contains("MediaChannelEntity", tables);
        var tags = Query(connection, "SELECT Name FROM TagEntity");
        // Order() sorts the names, so the check does not depend on the order in which SQLite
        // returns rows.
        Assert.Equal(["device", "gcorewebapi", "ginsights", "mediachannel", "pluginloader", "service", "virtualresource"], tags.Order());
        // The output holds both stdout and stderr of the hub; the pattern expects a time stamp and
        // level prefix before the listening message.
        Assert.Matches(@"\[\d\d:\d\d:\d\d INF\] Now listening on", _hub.Output);
    }

    [Fact]
    public async Task Swagger_documents_the_controllers()
    {
        Assert.Equal(HttpStatusCode.OK, (await _hub.Client.GetAsync("swagger")).StatusCode);
        var document = await _hub.Client.GetStringAsync("swagger/v1/swagger.json");
        Assert.Contains("/AlvezoHubInfo/applicationversion", document);
        Assert.Contains("/swagger-custom.js", await _hub.Client.GetStringAsync("swagger/index.html"));
        Assert.Equal(HttpStatusCode.OK, (await _hub.Client.GetAsync("swagger-custom.js")).StatusCode);
    }

    [Fact]
    public async Task Ui_paths_without_extension_fall_back_to_the_index_page()
    {
        var page = await _hub.Client.GetAsync("users/5");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("<title>Hub UI</title>", await page.Content.ReadAsStringAsync());
        // A path with an extension is not answered with the index page, so a missing file gives
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _hub.Client.GetAsync("app.js")).StatusCode);
    }

    [Fact]
    public void SIGTERM_stops_the_hub_with_exit_code_0()
    {
        // A separate hub, because stopping the shared one would break the other tests of the
        // class.
        using var hub = new HubProcess();
        Assert.Equal(0, hub.Stop());
    }

    [Fact]
    public void A_database_that_cannot_be_migrated_stops_the_start()
    {
        string data = Directory.CreateTempSubdirectory("hub").FullName;
        // A text file where the database should be makes SQLite fail on it, so migration fails
        // before the hub starts listening.
        File.WriteAllText(Path.Combine(data, "MibeNex.db"), "not a database");
        // The constructor throws when the process exits before it logs "Application started", and
        // it puts the hub's output in the message, which is where the migration error text is
        // found.
        var stopped = Assert.Throws<InvalidOperationException>(() => new HubProcess(null, data));
        Assert.Contains("Migrating the database failed.", stopped.Message);
    }

    /// <summary>
    /// Reads the first column of each row as text.
    /// </summary>
    private static List<string> Query(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        return rows;
    }
}
