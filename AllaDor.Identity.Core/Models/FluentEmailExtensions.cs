/*
 * Reads EmailSettings (DefaultFromEmail, Host, Port) and registers FluentEmail with SMTP sending.
 * A missing Port reads as 0.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using System.Net.Mail;
using FluentEmail.Smtp;

namespace MibeNex.Identity.Models
{
    public static class FluentEmailExtensions
    {
        public static void AddFluentEmail(this IServiceCollection services, ConfigurationManager configuration)
        {
            var emailSettingSection = configuration.GetSection("EmailSettings");
            var defaultFromEmail = emailSettingSection["DefaultFromEmail"];
            var host = emailSettingSection["Host"];
            var port = emailSettingSection.GetValue<int>("Port");

            services.AddFluentEmail(defaultFromEmail);
            // Registered after AddFluentEmail, so resolving a single ISender gets this one. An
            // SmtpClient sends one message at a time, so the sender makes one for each send.
            services.AddSingleton<FluentEmail.Core.Interfaces.ISender>(x => new SmtpSender(() => new SmtpClient(host, port)));
        }
    }
}
