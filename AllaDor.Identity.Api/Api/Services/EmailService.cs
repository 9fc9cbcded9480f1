/*
 * Sends one HTML e-mail per call through a newly created FluentEmail message. The send task is
 * returned unawaited, so delivery failures surface to the caller.
 */

using MibeNex.Identity.Interfaces;

using Microsoft.Extensions.Logging;

namespace MibeNex.Identity.Api.Services;

public class EmailService : Core.Services.IEmailService
{
    private readonly ILogger<EmailService> _logger;
    private readonly FluentEmail.Core.IFluentEmailFactory _fluentEmailFactory;

    public EmailService(
        ILogger<EmailService> logger,
        FluentEmail.Core.IFluentEmailFactory fluentEmailFactory)
    {
        _logger = logger;
        _fluentEmailFactory = fluentEmailFactory;
    }

    public Task<FluentEmail.Core.Models.SendResponse> SendAsync(MibeNex.Identity.Services.EmailMessageModel emailMessageModel)
    {
        // Only the recipient address is logged, not the subject or body.
        _logger.LogInformation("Sending email to " + emailMessageModel.ToAddress);

        // The body is always marked as HTML, so plain text passed in is rendered as HTML.
        return _fluentEmailFactory.Create()
            .To(emailMessageModel.ToAddress)
            .Subject(emailMessageModel.Subject)
            .Body(emailMessageModel.Body, isHtml: true)
            .SendAsync();
    }
}
