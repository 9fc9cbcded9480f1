/*
 * The host phase, before any service is registered: the generic and web host builders and the
 * configuration being assembled.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Alvezo.Shared.Modules.Interfaces;

public interface IHostConfiguration
{
    IHostBuilder Host { get; }
    IWebHostBuilder WebHost { get; }
    IConfigurationManager Configuration { get; }
}
