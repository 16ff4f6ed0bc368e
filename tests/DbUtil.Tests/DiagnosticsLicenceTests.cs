/*
 * Covers the diagnostics log endpoint, the log-tail builder, licence status and key checks, and
 * config-driven rate limiting. The log and licence tests go through the shared API, while the
 * log-tail and rate-limit tests call LogTail.BuildTail and AddConfigDrivenRateLimiting directly
 * with hand-built input.
 */
using System.Net;
using System.Net.Http.Json;
using System.Threading.RateLimiting;
using Bootstrap;
using DbUtil.Api.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class DiagnosticsLicenceTests(ApiFixture api)
{
    [Fact]
    public async Task Admin_reads_the_recent_log_with_clamped_limits()
    {
        // One request first, so the recent log surely holds a line with this path.
        await api.Admin.GetAsync("/v1/api/connections");
        // Both limits are clamped: minutes=0 is raised to 1 and maxKb=5000 lowered to 256,
        // reported as windowMinutes 1 and maxBytes 262144.
        var tail = ApiFixture.Json(await api.Admin.GetAsync("/v1/api/diagnostics/logs?minutes=0&maxKb=5000"));
        Assert.Equal(1, tail.GetProperty("windowMinutes").GetInt32());
        Assert.Equal(256 * 1024, tail.GetProperty("maxBytes").GetInt32());
        Assert.True(tail.GetProperty("entries").GetInt32() > 0);
        Assert.Contains("/v1/api/connections", tail.GetProperty("text").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await api.User.GetAsync("/v1/api/diagnostics/logs")).StatusCode);
    }

    [Fact]
    public void Log_tail_keeps_the_newest_entries_of_the_window_within_the_byte_limit()
    {
        var now = new DateTimeOffset(2026, 1, 2, 12, 0, 0, TimeSpan.Zero);
        // Builds a line in the timestamped format the tail parser reads, dated minutesAgo before
        // the fixed now.
        string Line(int minutesAgo, string text) => $"{now.AddMinutes(-minutesAgo):yyyy-MM-ddTHH:mm:ss.fffzzz} [Information] c: {text}";
        // The untimed stack line belongs to the entry before it, so five lines make four entries,
        // one of them outside the 30-minute window.
        List<string> lines = [Line(90, "too old"), Line(20, "first"), "   at stack line", Line(10, "second"), Line(5, "third")];

        var all = LogTail.BuildTail(lines, now, TimeSpan.FromMinutes(30), 10_000);
        Assert.Equal(3, all.EntryCount);
        Assert.Contains("first\n   at stack line", all.Content);
        Assert.DoesNotContain("too old", all.Content);
        Assert.False(all.Truncated);

        // All lines are ASCII, so Length equals bytes: the limit fits third and second plus two
        // bytes but not first with its stack line, so the oldest in-window entry is dropped and
        // the tail starts 10 minutes back.
        var trimmed = LogTail.BuildTail(lines, now, TimeSpan.FromMinutes(30), Line(5, "third").Length + Line(10, "second").Length + 2);
        Assert.Equal(2, trimmed.EntryCount);
        Assert.True(trimmed.Truncated);
        Assert.Equal(now.AddMinutes(-10), trimmed.FirstTimestamp);
        Assert.Equal(trimmed.ByteCount, System.Text.Encoding.UTF8.GetByteCount(trimmed.Content));
    }

    [Fact]
    public async Task Licence_is_trial_until_activated_and_unknown_keys_are_invalid()
    {
        var client = api.Factory.CreateClient();
        var status = ApiFixture.Json(await client.GetAsync("/v1/api/license/status"));
        Assert.Equal("Trial", status.GetProperty("plan").GetString());
        Assert.Equal(10, status.GetProperty("maxConnections").GetInt32());
        Assert.False(ApiFixture.Json(await client.PostAsJsonAsync("/v1/api/license/validate", new { licenseKey = "UNKNOWN" })).GetProperty("valid").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/v1/api/license/validate", new { licenseKey = "" })).StatusCode);
    }

    [Fact]
    public async Task Rate_limit_rules_from_settings_refuse_requests_past_their_limit()
    {
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RateLimiting:Rules:0:Name"] = "default",
            ["RateLimiting:Rules:0:Limit"] = "2",
            ["RateLimiting:Rules:0:WindowSeconds"] = "60",
            ["RateLimiting:Rules:0:QueueLimit"] = "0"
        }).Build();
        // Builds only the limiter options, from an in-memory "default" rule of 2 requests per 60
        // seconds with no queue.
        var options = new ServiceCollection().AddConfigDrivenRateLimiting(settings).BuildServiceProvider()
            .GetRequiredService<IOptions<RateLimiterOptions>>().Value;
        var context = new DefaultHttpContext();

        Assert.Equal(StatusCodes.Status429TooManyRequests, options.RejectionStatusCode);
        // All three calls use the same context, so the third passes the limit of 2 and, with
        // QueueLimit 0, is refused at once.
        Assert.True((await options.GlobalLimiter!.AcquireAsync(context)).IsAcquired);
        Assert.True((await options.GlobalLimiter.AcquireAsync(context)).IsAcquired);
        Assert.False((await options.GlobalLimiter.AcquireAsync(context)).IsAcquired);
    }
}
