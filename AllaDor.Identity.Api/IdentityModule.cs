/*
 * Lets the host load the identity module. All setup happens through two callbacks that both hand
 * off to IdentityServices. Registrations are added first, and configuration runs once the service
 * container is built. MainAsync does no work of its own.
 */
using Alvezo.Modules.Feature.Authentication;
using Alvezo.Modules.Feature.SecureStorage;
using Alvezo.Permission.Shared;
using Alvezo.Permissions;
using Alvezo.Shared.Modules.Enumerations;
using Alvezo.Shared.Modules.Interfaces;
using MibeNex.Identity.Api.Services;
using MibeNex.Identity.Core.Models.Options;
using MibeNex.Identity.Core.Services;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.MiddleWares;
using MibeNex.Identity.Models.Options;
using MibeNex.Identity.Services;
using TestData.Identity;
using TestData.Identity.Interfaces;
using TestData.Identity.Services;
using Swashbuckle.AspNetCore.SwaggerUI;
using Alvezo.MibeNex.Sdk.Interfaces;
using Alvezo.MibeNex.Sdk.Extensions;
using MibeNex.Identity.Api;
using MibeNex.Identity.Api.Interfaces;
using Swashbuckle.AspNetCore.SwaggerGen;
using MibeNex.Identity.Filters;
using Microsoft.AspNetCore.Builder;
using MibeNex.Identity.Core;
using AllaDor.Identity.Core.Services;
using AllaDor.Identity.Api.Interfaces;
using AllaDor.Identity.Interfaces;
using MibeNex.Identity.Mappings;

namespace MibeNex.Identity;

public class IdentityModule : IMainEntry
{
    /// <summary>
    /// Returns a task that has already completed, so the module has no long-running main loop.
    /// </summary>
    public async Task MainAsync(CancellationToken token)
    {
        await Task.CompletedTask;
    }

    public static void InitializeModule(IModuleInitialization init)
    {
        // The lambdas delay each call until the host runs that phase.
        init.RegisterServices(s => IdentityServices.RegisterServices(s));
        init.ConfigureServices(c => IdentityServices.ConfigureServices(c));
    }
}
