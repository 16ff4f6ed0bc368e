/*
 * Turns the "RateLimiting" configuration into the app's global rate limiter. Settings are read
 * once, at service registration, into a RateLimitingOptions object. The limiter callback then
 * builds one fixed-window limiter per rule and chains them, so each request is counted against
 * every rule.
 */
using System.Threading.RateLimiting;
using Bootstrap;

namespace DbUtil.Api.RateLimiting;

public static class RateLimitingSetup
{
    /// <summary>
    /// Reads the "RateLimiting" section (Enabled and a list of Rules with Name, Limit,
    /// WindowSeconds and QueueLimit) and applies every rule as a fixed window per client address
    /// to all requests; a request past a rule's limit and queue gets 429.
    /// </summary>
    public static IServiceCollection AddConfigDrivenRateLimiting(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection(RateLimitingOptions.SectionName);
        var options = new RateLimitingOptions();
        options.SetEnabled(section.GetValue("Enabled", true));
        options.SetRules(section.GetSection("Rules").GetChildren().Select(child =>
        {
            var rule = new RateLimitRule();
            // A rule without Name takes its configuration key, such as "0" for the first array
            // entry.
            rule.SetName(child["Name"] ?? child.Key);
            rule.SetLimit(child.GetValue("Limit", 0));
            rule.SetWindowSeconds(child.GetValue("WindowSeconds", 0));
            rule.SetQueueLimit(child.GetValue("QueueLimit", rule.GetQueueLimit()));
            return rule;
        }).Where(rule => rule.GetLimit() > 0 && rule.GetWindowSeconds() > 0).ToList());

        return services.AddRateLimiter(limiter =>
        {
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // When limiting is disabled or no valid rules remain, no global limiter is set and
            // requests pass unlimited.
            if (!options.GetEnabled() || options.GetRules().Count == 0) return;
            limiter.GlobalLimiter = PartitionedRateLimiter.CreateChained(options.GetRules()
                .Select(rule => PartitionedRateLimiter.Create<HttpContext, string>(context =>
                    RateLimitPartition.GetFixedWindowLimiter(
                        rule.GetName() + "|" + context.Connection.RemoteIpAddress,
                        _ => new FixedWindowRateLimiterOptions
                        {
                            PermitLimit = rule.GetLimit(),
                            Window = TimeSpan.FromSeconds(rule.GetWindowSeconds()),
                            QueueLimit = rule.GetQueueLimit(),
                            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
                        })))
                .ToArray());
        });
    }
}
