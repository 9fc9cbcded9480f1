/*
 * Identity jobs that depend on how the hub is started: prefill from the command line, the rate
 * limit on sign-in, and the background checks that run at each start.
 */
using System.Net;
using Microsoft.Data.Sqlite;

namespace MibeNex.Tests;

/// <summary>
/// Each test starts its own hub, because each needs its own arguments, settings or data folder.
/// </summary>
public sealed class IdentityStartTests
{
    [Fact]
    public async Task Prefill_creates_test_data_whose_users_sign_in_also_with_a_setting_on_the_command_line()
    {
        // A setting in --Section:Key=value form sits among the prefill switches, each of which
        // takes its value as the next argument.
        using var hub = new HubProcess(null, null, "--AuditServer:Database:EnableAuditRetention=false", "--prefilldb", "true", "--users-count", "20", "--groups-count", "4",
            "--roles-count", "3", "--permission-sets-count", "2", "--permissions-count", "2");
        using var db = Open(hub);
        // The counts match the switches; roles and permission sets are not counted.
        Assert.Equal(20L, Scalar(db, "SELECT COUNT(*) FROM UserEntity WHERE Email LIKE '%@prefill.example'"));
        Assert.Equal(4L, Scalar(db, "SELECT COUNT(*) FROM UserGroupEntity WHERE Name LIKE 'Group %'"));
        Assert.Equal(2L, Scalar(db, "SELECT COUNT(*) FROM PermissionEntity WHERE Name LIKE 'Permission %'"));
        string email = (string)Scalar(db, "SELECT Email FROM UserEntity WHERE Email LIKE '%@prefill.example' LIMIT 1")!;
        // Prefilled users sign in with one shared password.
        await hub.AccessTokenAsync(email, "Prefill-Password-1");
    }

    [Fact]
    public async Task Sign_in_is_rate_limited_per_address()
    {
        // With a queue limit of 0, a request over the permit limit of 3 is refused at once instead
        // of waiting.
        using var hub = new HubProcess(new Dictionary<string, string>
        {
            ["RateLimiting:IpLimiter:PermitLimit"] = "3",
            ["RateLimiting:IpLimiter:QueueLimit"] = "0"
        });
        var codes = new List<HttpStatusCode>();
        // Each request lacks a password, so the first three get 400; the fourth is refused by the
        // limiter whatever its content.
        for (int i = 0; i < 4; i++)
            codes.Add((await hub.Client.PostAsync("api/v1/OAuth/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "x" }))).StatusCode);
        Assert.Equal([HttpStatusCode.BadRequest, HttpStatusCode.BadRequest, HttpStatusCode.BadRequest, HttpStatusCode.TooManyRequests], codes);
    }

    [Fact]
    public async Task At_start_lapsed_registrations_expire_and_used_refresh_tokens_past_their_end_are_purged()
    {
        // The same folder serves both runs, so the second start finds the first run's data.
        string data = Directory.CreateTempSubdirectory("hub").FullName;
        string userId;
        using (var hub = new HubProcess(null, data))
        {
            await hub.CreateAdministratorAsync();
            var tokens = await hub.SignInAsync();
            string admin = (string)tokens["access_token"]!;
            // Using the refresh token once leaves a row in UsedRefreshTokenEntity for the start
            // check to purge.
            using var refresh = new HttpRequestMessage(HttpMethod.Get, "api/v1/OAuth/refresh");
            refresh.Headers.Add("Cookie", "refresh=" + (string)tokens["refresh_token"]!);
            Assert.Equal(HttpStatusCode.OK, (await hub.Client.SendAsync(refresh)).StatusCode);
            // This user gets no password, so its registration stays open.
            userId = (string)(await hub.CallAsync(HttpMethod.Post, "api/v1/Users", admin, new { email = "late@hub.example", firstName = "L", lastName = "L", phone = "1" }))!["id"]!;
        }
        // Pooling=False closes the file when the connection is disposed, so no handle stays open
        // into the next start.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(data, "MibeNex.db")};Pooling=False"))
        {
            db.Open();
            // Gives the pending user a PasswordHash value; after the restart the test expects this
            // user's Status to become 2.
            Execute(db, "UPDATE UserEntity SET PasswordHash = 'lapsed' WHERE Email = 'late@hub.example'");
            // Moves the end of every used refresh token into the past.
            Execute(db, "UPDATE UsedRefreshTokenEntity SET ExpiresAt = '2020-01-01 00:00:00+00:00'");
        }

        // The start checks run in the background after the hub is listening, so the loop below
        // polls for their results.
        using var restarted = new HubProcess(null, data);
        using var check = Open(restarted);
        // Up to 100 rounds of 100 ms, about ten seconds; if they run out, the asserts below fail
        // with the actual values.
        for (int i = 0; i < 100 && ((long)Scalar(check, "SELECT COUNT(*) FROM UsedRefreshTokenEntity")! > 0
            || (long)Scalar(check, "SELECT Status FROM UserEntity WHERE Email = 'late@hub.example'")! != 2); i++)
            await Task.Delay(100);
        Assert.Equal(0L, Scalar(check, "SELECT COUNT(*) FROM UsedRefreshTokenEntity"));
        Assert.Equal(2L, Scalar(check, "SELECT Status FROM UserEntity WHERE Email = 'late@hub.example'"));
        string token = await restarted.AccessTokenAsync();
        // Unlike a user who has set a password, the expired user can get a new registration link.
        var link = await restarted.CallAsync(HttpMethod.Post, $"api/v1/Users/refresh-registertoken/{userId}", token);
        Assert.Contains("/setpassword?req=", (string)link!["passwordToken"]!);
    }

    private static SqliteConnection Open(HubProcess hub)
    {
        var connection = new SqliteConnection($"Data Source={Path.Combine(hub.DataDirectory, "MibeNex.db")};Pooling=False");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// SQLite returns integers as Int64, which is why callers cast counts and Status to long.
    /// </summary>
    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
