/*
 * The audit server through the hub: ingestion into a hash chain that survives a restart, query and
 * export behind the Access Audit permission, the hub's own audit entries, and retention.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MibeNex.Tests;

/// <summary>
/// Audit entries are posted over HTTP to a HubProcess, then read straight from the SQLite file
/// MibeNex.Audit.db in its data directory, so the checks cover what was actually stored.
/// </summary>
public sealed class AuditTests
{
    /// <summary>
    /// Each wrapped message gets a new client instance id and the current UTC time, so even
    /// identical bodies such as "{}" become separate entries.
    /// </summary>
    private static object Entry(string json) => new { clientInstanceId = Guid.NewGuid(), clientTimestamp = DateTimeOffset.UtcNow, auditJsonMessage = json };

    /// <summary>
    /// A 200 with a "{}" body only says the batch was accepted; rows may appear later, so callers
    /// poll with WaitForRowsAsync before reading.
    /// </summary>
    internal static async Task PostEntriesAsync(HubProcess hub, params string[] messages)
    {
        var response = await hub.Client.PostAsJsonAsync("v1/auditentries", new { auditLogEntries = messages.Select(Entry) });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("{}", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The column order fixes the indices used elsewhere: 0 client instance id, 1 client timestamp,
    /// 2 server instance id, 3 server timestamp, 4 raw JSON, 5 hash, 6 audit type, 7 sub type, 8
    /// user. Ordering by Id gives the order AssertChained walks. The where text is placed into the
    /// SQL as written.
    /// </summary>
    internal static List<object[]> Rows(string data, string where = "1 = 1")
    {
        // With Pooling=False, disposing the connection really closes the file between polls
        // instead of keeping it open in a pool.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(data, "MibeNex.Audit.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT ClientInstanceId, ClientTimestamp, ServerInstanceId, ServerTimestamp, RawJson, HashChain, AuditType, AuditSubType, User FROM AuditEntries WHERE {where} ORDER BY Id";
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Up to 100 tries, 100 ms apart, give about ten seconds. A last read is returned whatever its
    /// size, so a timeout shows up as a failed count in the caller rather than an exception.
    /// </summary>
    internal static async Task<List<object[]>> WaitForRowsAsync(string data, string where, int count)
    {
        for (int i = 0; i < 100; i++)
        {
            var rows = Rows(data, where);
            if (rows.Count >= count)
                return rows;
            await Task.Delay(100);
        }
        return Rows(data, where);
    }

    /// <summary>
    /// Each stored hash follows from the one before and the row's stored fields.
    /// </summary>
    private static void AssertChained(List<object[]> rows)
    {
        // The first row is hashed with an empty previous hash.
        string previous = string.Empty;
        foreach (var row in rows)
        {
            // Guid.Parse and then the default ToString write both ids in lowercase hyphenated
            // form, whatever text the column holds. The timestamps and the raw JSON are joined as
            // stored, all separated by '\n'.
            string text = string.Join('\n', previous, Guid.Parse((string)row[0]), row[1], Guid.Parse((string)row[2]), row[3], row[4]);
            string expected = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
            Assert.Equal(expected, row[5]);
            // The stored hash, not the recomputed one, becomes the next row's predecessor, so one
            // bad row fails there and is not carried on.
            previous = (string)row[5];
        }
    }

    [Fact]
    public async Task Entries_are_stored_in_a_hash_chain_that_continues_after_a_restart_and_under_concurrent_posts()
    {
        // Both hub instances use this directory, so the restarted one opens the same database and
        // has to continue the existing chain.
        string data = Directory.CreateTempSubdirectory("hub").FullName;
        using (var hub = new HubProcess(null, data))
        {
            await PostEntriesAsync(hub, "{\"auditType\":\"Camera\",\"user\":\"op1\"}", "{\"auditType\":\"Camera\",\"user\":\"op2\"}");
            Assert.Equal(2, (await WaitForRowsAsync(data, "AuditType = 'Camera'", 2)).Count);

            // A body that is not JSON gets 415, and a JSON object without entries gets 400.
            // Neither may add rows, or the final count of 203 would not hold.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await hub.Client.PostAsync("v1/auditentries", new StringContent("x"))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await hub.Client.PostAsJsonAsync("v1/auditentries", new { })).StatusCode);
        }
        using (var restarted = new HubProcess(null, data))
        {
            await PostEntriesAsync(restarted, "{\"auditType\":\"Camera\",\"user\":\"op3\"}");
            await WaitForRowsAsync(data, "AuditType = 'Camera'", 3);
            // Fifty concurrent batches of four empty messages add 200 entries that compete for the
            // tail of the chain.
            await Task.WhenAll(Enumerable.Range(0, 50).Select(_ => PostEntriesAsync(restarted, "{}", "{}", "{}", "{}")));
            // Stopped at once: the entries still buffered are stored before the hub ends.
            Assert.Equal(0, restarted.Stop());
        }
        var rows = Rows(data);
        // 2 + 1 + 50 × 4 = 203 rows. The first three in Id order are the operators' entries, and
        // all rows must form one unbroken chain across the restart.
        Assert.Equal(203, rows.Count);
        Assert.Equal(["op1", "op2", "op3"], rows.Take(3).Select(r => (string)r[8]));
        AssertChained(rows);
    }

    [Fact]
    public async Task The_hub_audits_sign_in_sign_out_resource_deletion_and_export_and_only_auditors_query()
    {
        using var hub = new HubProcess();
        await hub.CreateAdministratorAsync();
        var tokens = await hub.SignInAsync();
        string admin = (string)tokens["access_token"]!;
        // The wrong password is meant to produce a LoginFailed entry; the response itself is not
        // checked.
        await hub.Client.PostAsync("api/v1/OAuth/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = HubApi.AdminEmail, ["password"] = "wrong" }));
        var service = Guid.NewGuid();
        // Connecting, disconnecting and deleting a service gives the hub resource actions to
        // audit.
        await hub.CallAsync(HttpMethod.Post, "api/1.0/Resources/ServiceConnect", admin, new { id = service, name = "Doomed", dnsNameOrIP = "127.0.0.1", tags = new[] { "service" } });
        await hub.CallAsync(HttpMethod.Post, "api/1.0/Resources/ServiceDisconnect", admin, service);
        await hub.CallAsync(HttpMethod.Delete, "api/1.0/Resources/DeleteResources", admin, new[] { service });
        // A second sign-in is signed out, which records a Logout while the admin token stays
        // usable below.
        await hub.CallAsync(HttpMethod.Get, "api/v1/OAuth/signout", (string)(await hub.SignInAsync())["access_token"]!);
        await PostEntriesAsync(hub, "{\"auditType\":\"Camera\",\"sourceSystem\":\"VMS\",\"user\":\"op1\",\"target\":\"cam 7\"}");

        // Type and sub type are folded into strings such as "Identity.User/Login".
        var kinds = (await WaitForRowsAsync(hub.DataDirectory, "1 = 1", 6)).Select(r => $"{r[6]}/{r[7]}").ToList();
        Assert.Contains("Identity.User/Login", kinds);
        Assert.Contains("Identity.User/LoginFailed", kinds);
        Assert.Contains("Identity.User/Logout", kinds);
        Assert.Contains(kinds, k => k.StartsWith("Resource"));

        var page = await hub.CallAsync(HttpMethod.Get, "v1/audit?sourceSystem=VMS&user=op1", admin);
        Assert.Equal(1, (int)page!["totalCount"]!);
        Assert.Equal("cam 7", (string)page["items"]![0]!["target"]!);
        // Page 2 of size 2 is full only because at least four entries exist by now.
        var paged = await hub.CallAsync(HttpMethod.Get, "v1/audit?page=2&pageSize=2", admin);
        Assert.Equal(2, paged!["items"]!.AsArray().Count);

        var csv = await hub.SendAsync(HttpMethod.Get, "v1/audit/export?auditType=Camera", admin);
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        Assert.Contains("cam 7", await csv.Content.ReadAsStringAsync());
        // The export writes its own audit row with sub type Export.
        Assert.NotEmpty(await WaitForRowsAsync(hub.DataDirectory, "AuditSubType = 'Export'", 1));

        string email = $"clerk-{Guid.NewGuid():N}@hub.example";
        await hub.CreateRegisteredUserAsync(admin, email, "Clerk-Password-1");
        string clerk = await hub.AccessTokenAsync(email, "Clerk-Password-1");
        // A plain registered user is refused both the query and the export with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await hub.SendAsync(HttpMethod.Get, "v1/audit", clerk)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await hub.SendAsync(HttpMethod.Get, "v1/audit/export", clerk)).StatusCode);
    }
}

public sealed class AuditRetentionTests
{
    [Fact]
    public async Task Retention_deletes_entries_older_than_the_retention_days_and_keeps_the_rest()
    {
        // These settings turn retention on with a limit of 30 days.
        using var hub = new HubProcess(new Dictionary<string, string>
        {
            ["AuditServer:Database:EnableAuditRetention"] = "true",
            ["AuditServer:Database:RetentionDays"] = "30"
        });
        await AuditTests.PostEntriesAsync(hub, "{\"auditType\":\"Old\"}", "{\"auditType\":\"Recent\"}");
        await AuditTests.WaitForRowsAsync(hub.DataDirectory, "AuditType IN ('Old', 'Recent')", 2);
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(hub.DataDirectory, "MibeNex.Audit.db")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Sets the Old row's ServerTimestamp, in Unix milliseconds, to 31 days back, one day
            // past the limit; the Recent row keeps its real time.
            command.CommandText = $"UPDATE AuditEntries SET ServerTimestamp = {DateTimeOffset.UtcNow.AddDays(-31).ToUnixTimeMilliseconds()} WHERE AuditType = 'Old'";
            command.ExecuteNonQuery();
        }

        // The worker's first pass runs a minute after the start.
        for (int i = 0; i < 90 && AuditTests.Rows(hub.DataDirectory, "AuditType = 'Old'").Count > 0; i++)
            await Task.Delay(1000);
        // After at most 90 one-second polls, only the aged row may be gone.
        Assert.Empty(AuditTests.Rows(hub.DataDirectory, "AuditType = 'Old'"));
        Assert.Single(AuditTests.Rows(hub.DataDirectory, "AuditType = 'Recent'"));
    }
}
