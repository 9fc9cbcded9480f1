/*
 * Catches any exception thrown further down the pipeline, logs it with its stack trace, and
 * answers with a JSON ErrorResponse whose HTTP status depends on the exception type.
 * NotFoundException maps to 404, GenericException and AuthException map to 400 with their error
 * code, and anything else maps to 500. Only components registered after it run inside its try
 * block.
 */
using Alvezo.MibeNex.Sdk.Models;
using MibeNex.Identity.Api.Exceptions;
using MibeNex.Identity.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Text.Json;

namespace MibeNex.Identity.MiddleWares
{
    public class CustomExceptionHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<CustomExceptionHandlerMiddleware> logger;

        public CustomExceptionHandlerMiddleware(RequestDelegate next, ILogger<CustomExceptionHandlerMiddleware> logger)
        {
            _next = next;
            this.logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                await HandleExceptionAsync(context, ex, logger);
            }
        }

        private static async Task HandleExceptionAsync(HttpContext context, Exception exception, ILogger<CustomExceptionHandlerMiddleware> logger)
        {

            logger.LogError(exception, $"CustomExceptionHandlerMiddleware.HandleExceptionAsync: {exception.Message}");


            // Only the exception message and the request method and path reach the client. For
            // example, a get on /token gives "GET /token".
            var errorModel = new ErrorResponse
            {
                ErrorMessage = exception.Message,
                ErrorContext = $"{context.Request.Method.ToUpper()} {context.Request.Path}",
                // The stack trace and inner exceptions go to the log above, not to the client.
                ErrorStack = string.Empty,
                AdditionalInfo = string.Empty
            };

            //Set default HttpStatus
            HttpStatusCode httpStatus = HttpStatusCode.InternalServerError;

            // Cases are tested in order and the first match wins, so the order matters if one of
            // these exception types derives from another.
            switch (exception)
            {
                // Unlike the two cases below, this case leaves ErrorCode unset and only puts the
                // text of its code into AdditionalInfo.
                case NotFoundException notFound:
                    httpStatus = HttpStatusCode.NotFound;
                    errorModel.AdditionalInfo = notFound.ErrorCode.ToString();
                    break;
                case GenericException generic:
                    httpStatus = HttpStatusCode.BadRequest;
                    errorModel.ErrorCode = (int)generic.ErrorCode;
                    errorModel.AdditionalInfo = generic.ErrorCode.ToString();
                    break;
                // For example, an AuthException yields status 400, with ErrorCode set to the
                // integer value of its code and AdditionalInfo set to that code's ToString text.
                case AuthException auth:
                    httpStatus = HttpStatusCode.BadRequest;
                    errorModel.ErrorCode = (int)auth.ErrorCode;
                    errorModel.AdditionalInfo = auth.ErrorCode.ToString();
                    break;

            }

            context.Response.ContentType = "application/json";
            context.Response.StatusCode = (int)httpStatus;
            var content = JsonSerializer.Serialize(errorModel);
            await context.Response.WriteAsync(content);
        }
    }

    public static class CustomExceptionHandlerMiddlewareExtensions
    {
        public static IApplicationBuilder UseCustomExceptionHandler(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<CustomExceptionHandlerMiddleware>();
        }
    }
}
