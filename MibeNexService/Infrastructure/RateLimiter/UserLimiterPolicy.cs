/*
 * Limits requests per signed-in user, keyed by the Name claim and using the UserLimiter section of
 * the shared options. InitRateLimit registers it under the name UserLimiter. It mirrors the
 * address policy and differs only in its key and settings.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Threading.RateLimiting;

namespace MibeNexService.Infrastructure.RateLimiter
{
   public class UserLimiterPolicy : IRateLimiterPolicy<string>
   {
      private readonly Func<OnRejectedContext, CancellationToken, ValueTask> _globalOnRejected;
      private readonly RateLimitOptions _options;

      public UserLimiterPolicy(IOptions<RateLimitOptions> options)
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
         // Requests without a Name claim, including unauthenticated ones, share one Anonymous
         // bucket with each other.
         var userName = httpContext.User.FindFirstValue(System.Security.Claims.ClaimTypes.Name) ?? "Anonymous";

#pragma warning disable CS8603 // Possible null reference return.
         // With the defaults, a user gets 10 calls every 15 seconds and a further 5 queue oldest
         // first. Later calls in that period are rejected with status 429 and no response body.
         return RateLimitPartition.GetTokenBucketLimiter(userName, _ => new TokenBucketRateLimiterOptions
         {
            TokenLimit = _options.UserLimiter.PermitLimit,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            QueueLimit = _options.UserLimiter.QueueLimit,
            ReplenishmentPeriod = TimeSpan.Parse(_options.UserLimiter.Window),
            TokensPerPeriod = _options.UserLimiter.PermitLimit,
            AutoReplenishment = true
         });
#pragma warning restore CS8603 // Possible null reference return.
      }

#pragma warning disable CS8603 // Possible null reference return.
      public Func<OnRejectedContext, CancellationToken, ValueTask> OnRejected => _globalOnRejected;
#pragma warning restore CS8603 // Possible null reference return.
   }
}
