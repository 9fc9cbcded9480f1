/*
 * Streams messages to clients that subscribe to a resource path, using the channel readers held by
 * ISubscriptionService. There are two flows. Subscribe creates a subscription and returns its id,
 * and a later call to Subscription with that id streams messages as server-sent events.
 * WebSocketSubscription creates the subscription and streams it over a WebSocket in a single
 * request. Both streaming endpoints read until the channel completes or the request is aborted,
 * and they remove the subscription in a finally block on every exit path.
 */
using MibeNex.ResourceDiscovery.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Net.WebSockets;
using System.Text;

namespace MibeNex.ResourceDiscovery.Api
{
    [ApiController]
    [Authorize]
    [Route("api/{version:apiVersion}/[controller]")]
    public class SubscriptionController : ControllerBase
    {
        private readonly ISubscriptionService _subscriptionService;
        private readonly ILogger<SubscriptionController> _logger;

        /// <summary>
        /// Name of the request cookie read by WebSocketSubscription and Subscribe; when the cookie
        /// is absent the code falls back to the string form of Guid.Empty.
        /// </summary>
        public readonly string CookieServiceId = "service-id";

        public SubscriptionController(ISubscriptionService subscriptionService, ILogger<SubscriptionController> logger)
        {
            _subscriptionService = subscriptionService;
            _logger = logger;
        }

        /// <summary>
        /// Subscribes for resources via WebSocket.
        /// </summary>
        /// <param name="resourcePath">The resource path to subscribe to.</param>
        /// <returns>WebSocket connection.</returns>
        [HttpGet("WebSocketSubscription")]
        [SwaggerOperation(Summary = "Subscribe to resources via WebSocket", OperationId = "WebSocketSubscription")]
        [SwaggerResponse(101)]
        [SwaggerResponse(400)]
        public async Task<IActionResult> WebSocketSubscription([FromQuery] string resourcePath)
        {
            // Plain HTTP requests are rejected before a subscription is created, so no channel is
            // left behind for them.
            if (!HttpContext.WebSockets.IsWebSocketRequest)
            {
                return BadRequest("WebSocket request expected.");
            }
            Request.Cookies.TryGetValue(CookieServiceId, out var serviceIdString);
            if (serviceIdString is null)
            {
                serviceIdString = Guid.Empty.ToString();
            }

            // A cookie value that is not a valid Guid leaves serviceId as Guid.Empty instead of
            // failing the request.
            Guid.TryParse(serviceIdString, out var serviceId);
            var subscriptionId = Guid.NewGuid();

            // The subscription is created before the socket is accepted, so a failure can still be
            // answered with an ordinary 400 response.
            if (!_subscriptionService.CreateSubscription(subscriptionId, resourcePath, out var reader))
            {
                return BadRequest("Failed to create subscription.");
            }


            var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();

            try
            {
                // The loop ends normally when the channel is completed, or throws
                // OperationCanceledException once the client aborts the request.
                await foreach (var message in reader.ReadAllAsync(HttpContext.RequestAborted))
                {
                    var bytes = Encoding.UTF8.GetBytes(message);
                    // Each message is sent as one complete UTF-8 text frame, because endOfMessage
                    // is true.
                    await webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, HttpContext.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation($"WebSocket subscription {subscriptionId} cancelled");
            }
            finally
            {
                // Runs after normal completion, after cancellation and after any other exception,
                // so the service stops feeding a channel that nobody reads.
                _subscriptionService.RemoveSubscription(subscriptionId);
            }

            // A client that went away has aborted the request, and there is no one left to close with.
            if (!HttpContext.RequestAborted.IsCancellationRequested)
                await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure,
                    "Subscription finished", HttpContext.RequestAborted);

            // The WebSocket has already taken over the response, so no further content is written
            // here.
            return new EmptyResult();
        }

        /// <summary>
        /// Activates subscription created by Subscribe().
        /// </summary>
        /// <param name="subscriptionId">The subscription Id to activate.</param>
        /// <returns>Server-sent events stream.</returns>
        [HttpGet("Subscription")]
        [SwaggerOperation(Summary = "Activate subscription to channel", OperationId = "Subscription")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400)]
        public async Task<IActionResult> Subscription([FromQuery] Guid subscriptionId)
        {
            // An unknown id, or a lookup that returns a null reader, is answered with 400 before
            // any streaming headers are sent.
            if (!_subscriptionService.GetSubscriptionReader(subscriptionId, out var reader) || reader == null)
            {
                return BadRequest("Failed to get subscription.");
            }

            // These headers must be set before the first body write, because they go out with it.
            Response.Headers["Content-Type"] = "text/event-stream";
            Response.Headers["Cache-Control"] = "no-cache";
            Response.Headers["Connection"] = "keep-alive";
            try
            {
                await foreach (var message in reader.ReadAllAsync(HttpContext.RequestAborted))
                {
                    // Each message becomes one server-sent event; for example, "abc" is written as
                    // "data: abc\n\n", and the blank line ends the event.
                    await Response.WriteAsync($"data: {message}\n\n");
                    // Flushing after every event delivers it at once instead of leaving it in the
                    // response buffer.
                    await Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation($"Client disconnected from subscription {subscriptionId}");
            }
            finally
            {
                // Both a completed channel and a client disconnect end here, so the subscription
                // is removed in either case.
                _subscriptionService.RemoveSubscription(subscriptionId);
            }

            return new EmptyResult();
        }

        /// <summary>
        /// Subscribes for resources.
        /// </summary>
        /// <param name="resourcePath">The resource path to subscribe to.</param>
        /// <returns>Unique subscription GUID.</returns>
        [HttpGet("Subscribe")]
        [SwaggerOperation(Summary = "Subscribe to resources", OperationId = "Subscribe")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400)]
        public IActionResult Subscribe([FromQuery] string resourcePath)
        {
            Request.Cookies.TryGetValue(CookieServiceId, out var serviceIdString);
            if (serviceIdString is null)
            {
                serviceIdString = Guid.Empty.ToString();
            }

            Guid.TryParse(serviceIdString, out var serviceId);
            var subscriptionId = Guid.NewGuid();

            // The reader is discarded here; the client gets it streamed later by passing the
            // returned id to Subscription.
            if (!_subscriptionService.CreateSubscription(subscriptionId, resourcePath, out _))
            {
                return BadRequest("Failed to create subscription.");
            }
            return Ok(new { SubscriptionId = subscriptionId });
        }
    }
}
