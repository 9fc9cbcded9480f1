/*
 * Wires the identity service into the host in two phases. RegisterServices only adds
 * registrations: test-data generators, user, group, role, permission and token services, e-mail,
 * hosted services, API documentation and the refresh-token middleware. ConfigureServices runs
 * after the container is built. It adjusts cookie options, seeds default settings, may prefill the
 * database and inserts pipeline steps. Its prefill options come from GetPrefillDBOptions, which
 * parses the process command line.
 */
using FluentEmail.Core;
using Alvezo.MibeNex.Sdk.Extensions;
using Alvezo.MibeNex.Sdk.Interfaces;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Modules.Feature.Authentication;
using Alvezo.Modules.Feature.SecureStorage;
using Alvezo.Permission.Shared;
using Alvezo.Permissions;
using Alvezo.Shared.Modules.Enumerations;
using Alvezo.Shared.Modules.Interfaces;
using MibeNex.Identity.Api;
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Api.Interfaces;
using MibeNex.Identity.Api.Services;
using MibeNex.Identity.Core.Models.Options;
using MibeNex.Identity.Core.Services;
using MibeNex.Identity.Filters;
using MibeNex.Identity.Interfaces;
using AllaDor.Identity.Core.Services;
using MibeNex.Identity.MiddleWares;
using MibeNex.Identity.Models.Options;
using MibeNex.Identity.Services;
using TestData.Identity;
using TestData.Identity.Interfaces;
using TestData.Identity.Models;
using TestData.Identity.Services;
using CommandLine;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Options;
using MibeNex.Identity.Api.Options;
using Swashbuckle.AspNetCore.Annotations;
using System.IO.Abstractions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.SwaggerUI;
using AllaDor.Identity.Api.Interfaces;
using AllaDor.Identity.Api.Services;
using AllaDor.Identity.Interfaces;
using MibeNex.Identity.Mappings;
using MibeNex.Identity.Core;

namespace MibeNex.Identity;

public class IdentityServices
{
    public static void RegisterServices(IServiceRegistration s)
    {
        var emailOptions = s.Configuration.GetSection(EmailOptions.RootKey).Get<EmailOptions>();

        // This factory runs only once, when PrefillDBOptions is first resolved, so the command
        // line is parsed and logged once per application. Here that happens inside
        // ConfigureServices.
        s.Services.AddSingleton(t =>
        {
            var prefillDBOptionsMapper = t.GetRequiredService<PrefillDBOptionsMapper>();
            var loggerFactory = t.GetRequiredService<ILoggerFactory>();
            return GetPrefillDBOptions(prefillDBOptionsMapper, loggerFactory.CreateLogger("PrefillDBOptions"));
        });
        s.Services.AddSingleton<IRandomGenerator, RandomGenerator>();
        s.Services.AddSingleton<ITestUsersDataService, TestUsersDataService>();
        s.Services.AddSingleton<ITestUserGroupsDataService, TestUserGroupsDataService>();
        // Built by hand because RealFileSystem needs a named logger and a storage scope that the
        // container cannot supply by itself.
        s.Services.AddSingleton<IFileSystem>(t =>
        {
            var loggerFactory = t.GetRequiredService<ILoggerFactory>();
            return new RealFileSystem(loggerFactory.CreateLogger("RealFileSystem"), Alvezo.Modules.Feature.SecureStorage.SecureStorageScope.Application);
        });
        s.Services.AddSingleton<ITestRolesDataService, TestRolesDataService>();
        s.Services.AddSingleton<ITestPermissionSetsDataService, TestPermissionSetsDataService>();
        s.Services.AddSingleton<ITestPermissionsDataService, TestPermissionsDataService>();
        // Scoped, so it must be resolved from a scope such as the one ConfigureServices creates.
        s.Services.AddScoped<IPrefillDBWithTestDataService, PrefillDBWithTestDataService>();
        s.Services.AddSingleton<IServerDiscovery, ServerDiscoveryService>();
        s.Services.AddSingleton<IPasswordService, PasswordService>();
        // Core management services are scoped. Each scope gets its own instances, which are
        // disposed when the scope ends.
        s.Services.AddScoped<IManagementService, ManagementService>();
        s.Services.AddScoped<IUserService, UserService>();
        s.Services.AddScoped<IGroupService, GroupService>();
        s.Services.AddScoped<IPermissionSetService, PermissionSetService>();
        s.Services.AddScoped<IResourceGroupService, ResourceGroupService>();
        s.Services.AddScoped<IRoleService, RoleService>();
        s.Services.AddScoped<IPermissionService, PermissionService>();
        s.Services.AddScoped<ISystemSettingService, SystemSettingService>();
        s.Services.AddScoped<ICallerPermissionProfileService, CallerPermissionProfileService>();
        s.Services.AddSingleton<ISigningCredentialsProviderService, AppSettingsSigningCredentialsProviderService>();
        s.Services.AddSingleton<ISigningKeyProvider, InternalSigningKeyProvider>();
        s.Services.AddSingleton<ITokenService, TokenService>();
        s.Services.AddTransient<ITokenAuthenticationService, TokenAuthenticationService>();
        s.Services.AddTransient<IRefreshTokenService, InternalRefreshTokenService>();
        // One list instance, built here, is shared by every consumer. To add a permission area,
        // add its provider to this collection.
        s.Services.AddSingleton<IList<IPermissionProvider>>(
        [
            new UserManagementPermissions(),
            new SystemandSecurityPermissions(),
            new ResourceManagementPermissions(),
            new AuditPermissions()
        ]);
        s.Services.AddScoped<IRefreshTokenStoreService, RefreshTokenStoreService>();
        s.Services.AddHostedService<UserRegistrationExpirationCheckService>();
        s.Services.AddHostedService<UsedRefreshTokenExpirationCheckService>();
        s.Services.AddFluentEmail("donotreply@mailer.example", "");
        s.Services.AddTransient<IEmailService, EmailService>();
        // Binds TokenSignStoreCertConfig from its section. The values are read when the options
        // are first resolved, not at this line.
        s.Services.Configure<TokenSignStoreCertConfig>(s.Configuration.GetSection(TokenSignStoreCertConfig.DefaultRootKey));
        s.AddLocalWebApiControllers<TokenSignStoreCertConfig>();
        s.Services.AddSwaggerGen(c =>
        {
            c.EnableAnnotations();
            c.OperationFilter<GenericTypeOperationFilter>();
            c.SchemaFilter<DefaultValueSchemaFilter>();
        });
        // The browser requests this script from this host, so it relies on the static file
        // middleware that ConfigureServices adds.
        s.Services.Configure<SwaggerUIOptions>(options =>
        {
            options.InjectJavascript("/swagger-custom.js", "text/javascript");
        });
        s.RegisterRefreshTokenMiddleWare();
        // External sign-in: each provider of the OAuthProviders section signs in with the cookie scheme.
        var authentication = s.Services.AddAuthentication(o => o.DefaultSignInScheme = CookieAuthenticationDefaults.AuthenticationScheme);
        foreach (var provider in s.Configuration.GetSection(OAuthProviderOptions.RootKey).Get<List<OAuthProviderOptions>>() ?? [])
        {
            OAuthProviderHelper.AddProvider(authentication, provider);
        }
    }

    public static void ConfigureServices(IServiceConfiguration s)
    {
        // Scoped services such as IManagementService cannot come from the root provider, so a
        // temporary scope is created. Disposing it releases everything resolved for seeding.
        using (var scope = s.ApplicationServices.CreateScope())
        {
            // Changes the monitor's cached options instance of the cookie scheme, which its handler
            // reads. The cookie lives 10 minutes with sliding renewal: a request after more than
            // half its life, for example at minute 6, reissues it for a fresh 10 minutes. HttpOnly
            // keeps the cookie out of reach of browser script.
            var options = scope.ServiceProvider.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>();
            var cookieOptions = options.Get(CookieAuthenticationDefaults.AuthenticationScheme);
            cookieOptions.ExpireTimeSpan = TimeSpan.FromMinutes(10);
            cookieOptions.SlidingExpiration = true;
            cookieOptions.Cookie.HttpOnly = true;
            // The seeding calls run one after another, and each Wait blocks, so start-up continues
            // only after all of them finish. A failure comes out of ConfigureServices as an
            // AggregateException.
            var managementService = scope.ServiceProvider.GetRequiredService<IManagementService>();
            managementService.CreateAdministratorGroupAndRoleAsync().Wait();
            managementService.CreateDefaultPasswordRequirementsAsync().Wait();
            managementService.CreateDefaultTokenLeaseTimesAsync().Wait();
            managementService.CreateDefaultMibeNexAddressAsync().Wait();

            var prefillDBWithTestDataService = scope.ServiceProvider.GetRequiredService<IPrefillDBWithTestDataService>();
            var prefillDBOptions = scope.ServiceProvider.GetRequiredService<PrefillDBOptions>();
            // Runs after the defaults exist, using the options that the singleton factory above
            // builds when they are resolved at this point.
            prefillDBWithTestDataService.PrefillDBAsync(prefillDBOptions).Wait();
        }

        // Steps are placed by priority, not by call order. The exception handler goes absolutely
        // first, so it wraps every later step, including static files.
        s.RequestPipeline.Insert(PipelinePriority.VeryHigh.Before(500), app =>
        {
            app.UseStaticFiles();
        });
        s.RequestPipeline.Insert(PipelinePriority.AbsoluteFirst, app =>
        {
            app.UseCustomExceptionHandler();
        });
        s.RequestPipeline.UseCustomTokenRefresh(2);
        // Requests signed in by an external provider's cookie are authenticated too.
        s.RequestPipeline.Insert(PipelinePriority.High, app => app.UseCustomAuthentication());
    }

    /// <summary>
    /// On a parse error or a help request, WithParsed is skipped and the newly constructed
    /// PrefillDBOptions is returned unchanged. The Default values in CommandLineOptions apply only
    /// when parsing succeeds.
    /// </summary>
    public static PrefillDBOptions GetPrefillDBOptions(PrefillDBOptionsMapper mapper, ILogger logger)
    {
        // Reads the process's own command line, not host configuration.
        var args = Environment.GetCommandLineArgs();
        var prefillDBOptions = new PrefillDBOptions();
        var parser = new CommandLine.Parser(with =>
        {
            with.AutoHelp = true;
            with.HelpWriter = Console.Out;
            with.IgnoreUnknownArguments = true;
        });
        parser.ParseArguments<CommandLineOptions>(args)
            .WithParsed(o =>
            {
                prefillDBOptions = mapper.ToPrefillDBOptions(o);
            });

        logger.LogInformation($"PrefillDB = {prefillDBOptions.PrefillDB}, Users = {prefillDBOptions.UsersCount}, UserGroups = {prefillDBOptions.UserGroupsCount}, Roles = {prefillDBOptions.RolesCount}, PermissionSets {prefillDBOptions.PermissionSetsCount}, Permissions {prefillDBOptions.PermissionsCount}," +
                               $"Assign up to {prefillDBOptions.MaxUserGroupsPerUser} groups to the user, {prefillDBOptions.MaxRolesPerUserGroup} roles to the group, {prefillDBOptions.MaxPermissionSetsPerRole} permission sets to the role, {prefillDBOptions.MaxPermissionsPerPermissionSet} permissions to the permission set");
        return prefillDBOptions;
    }

    /// <summary>
    /// Every option is optional and has a default. For example, --users-count 10 alone gives 10
    /// users, 1000 groups, 500 roles, 50 permission sets and 200 permissions, with PrefillDB still
    /// false.
    /// </summary>
    public class CommandLineOptions
    {
        [Option("prefilldb", Required = false, Default = false, HelpText = "Prefill DB with demo data. Usage --prefilldb true")]
        public bool PrefillDB { get; set; }

        [Option("users-count", Required = false, Default = 10000, HelpText = "Prefill DB with <users-count> Users. Usage --users-count 10")]
        public int UsersCount { get; set; }

        [Option("groups-count", Required = false, Default = 1000, HelpText = "Prefill DB with <groups-count> User Groups. Usage --groups-count 10")]
        public int UserGroupsCount { get; set; }

        [Option("roles-count", Required = false, Default = 500, HelpText = "Prefill DB with <roles-count> Roles. Usage --roles-count 10")]
        public int RolesCount { get; set; }

        [Option("permission-sets-count", Required = false, Default = 50, HelpText = "Prefill DB with <permission-sets-count> Permission Sets. Usage --permission-sets-count 10")]
        public int PermissionSetsCount { get; set; }

        [Option("permissions-count", Required = false, Default = 200, HelpText = "Prefill DB with <permissions-count> Permissions. Usage --permissions-count 10")]
        public int PermissionsCount { get; set; }

        /// <summary>
        /// With the defaults, each user gets up to 3 groups, each group up to 3 roles, each role up
        /// to 3 permission sets and each set up to 10 permissions.
        /// </summary>
        [Option("max-groups-per-user", Required = false, Default = 3, HelpText = "Assign up to <max-groups-per-user> User Groups to the User. Usage --max-groups-per-user 3")]
        public int MaxUserGroupsPerUser { get; set; }

        [Option("max-roles-per-group", Required = false, Default = 3, HelpText = "Assign up to <max-roles-per-group> Roles to the User Group. Usage --max-roles-per-group 3")]
        public int MaxRolesPerUserGroup { get; set; }

        [Option("max-permission-sets-per-role", Required = false, Default = 3, HelpText = "Assign up to <max-permission-sets-per-role> Permission Sets to the Role. Usage --max-permission-sets-per-role 3")]
        public int MaxPermissionSetsPerRole { get; set; }

        [Option("max-permissions-per-permission-set", Required = false, Default = 10, HelpText = "Assign up to <max-permissions-per-permission-set> Permissions to the Permission Set. Usage --max-permissions-per-permission-set 3")]
        public int MaxPermissionsPerPermissionSet { get; set; }
    }
}
