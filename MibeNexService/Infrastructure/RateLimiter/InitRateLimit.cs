/*
 * Sets up per-client-address and per-user request limits from the RateLimiting configuration
 * section. RegisterIPLimiter binds the options, registers both policies as singletons, and adds
 * them to the rate limiter under the names IpLimiter and UserLimiter. Each policy reads the shared
 * RateLimitOptions once, in its constructor. It then builds one token bucket per partition key and
 * answers overflow with status 429.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Threading.RateLimiting;

namespace MibeNexService.Infrastructure.RateLimiter
{
   public class InitRateLimit
   {
      public static void RegisterIPLimiter(IServiceCollection services, IConfigurationRoot configuration)
      {
         services.Configure<RateLimitOptions>(configuration.GetSection("RateLimiting"))
                 .PostConfigure<RateLimitOptions>(options =>
                 {
                    // Makes sure both limiter sections are non-null after binding, so the policies
                    // can read their fields without null checks.
                    options ??= new RateLimitOptions();
                    options.IpLimiter ??= new IpLimiterConfiguration();
                    options.UserLimiter ??= new UserLimiterConfiguration();
                 });
         // Registered as singletons, so each policy captures options.Value once and keeps that
         // snapshot for its lifetime.
         services.AddSingleton<IpLimiterPolicy>();
         services.AddSingleton<UserLimiterPolicy>();
         services.AddRateLimiter(options =>
         {
            options.AddPolicy<string, IpLimiterPolicy>("IpLimiter");
            options.AddPolicy<string, UserLimiterPolicy>("UserLimiter");
         });
      }
   }

   public class IpLimiterPolicy : IRateLimiterPolicy<string>
   {
      private readonly Func<OnRejectedContext, CancellationToken, ValueTask> _globalOnRejected;
      private readonly RateLimitOptions _options;

      public IpLimiterPolicy(IOptions<RateLimitOptions> options)
      {
         _options = options.Value;
         _globalOnRejected = (context, token) =>
         {
            context.HttpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            return ValueTask.CompletedTask;
         };
      }

      public RateLimitPartition<string> GetPartition(HttpContext httpContext)
      {
         // Clients with no known remote address all share the single Anonymous bucket.
         var ipAddress = httpContext.Connection.RemoteIpAddress?.ToString() ?? "Anonymous";

         // Token limit and tokens per period are both PermitLimit, so each bucket refills
         // completely every Window. With the defaults, an address gets 10 calls per ten minutes,
         // the next 5 wait in the queue oldest first, and the 16th in that period is rejected. A
         // Window that TimeSpan.Parse cannot read throws when a new partition is created.
         return RateLimitPartition.GetTokenBucketLimiter(ipAddress, _ => new TokenBucketRateLimiterOptions
         {
            TokenLimit = _options.IpLimiter.PermitLimit,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            QueueLimit = _options.IpLimiter.QueueLimit,
            ReplenishmentPeriod = TimeSpan.Parse(_options.IpLimiter.Window),
            TokensPerPeriod = _options.IpLimiter.PermitLimit,
            AutoReplenishment = true
         });
      }

      public Func<OnRejectedContext, CancellationToken, ValueTask>? OnRejected => _globalOnRejected;
   }

   public class RateLimitOptions
   {
      public UserLimiterConfiguration UserLimiter { get; set; } = new();
      public IpLimiterConfiguration IpLimiter { get; set; } = new();
   }

   public class IpLimiterConfiguration : WindowConfiguration
   {
      public IpLimiterConfiguration()
      {
         Window = "00:10:00"; // 10 minutes
         PermitLimit = 10;
         QueueLimit = 5;
      }
   }

   public class UserLimiterConfiguration : WindowConfiguration
   {
      public UserLimiterConfiguration()
      {
         Window = "00:00:15"; // 15 Seconds
         PermitLimit = 10;
         QueueLimit = 5;
      }
   }

   public class WindowConfiguration
   {
      public string Window { get; set; } = string.Empty;
      public int PermitLimit { get; set; }
      public int QueueLimit { get; set; }
   }
}
