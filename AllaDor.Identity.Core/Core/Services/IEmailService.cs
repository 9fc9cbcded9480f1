/*
 * Contract for sending one email message asynchronously, reporting the outcome as a FluentEmail
 * SendResponse.
 */
using FluentEmail.Core;
using FluentEmail.Core.Models;
using MibeNex.Identity.Services;
using Microsoft.Extensions.Configuration;
using System.Net.Mail;

namespace MibeNex.Identity.Core.Services
{
    public interface IEmailService
    {
        Task<SendResponse> SendAsync(EmailMessageModel emailMessage);
    }
}
