/*
 * Registers the SQLite context and the unit-of-work services, then at startup applies pending EF
 * Core migrations through a short-lived scope; a failed migration stops the start.
 */
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MibeNexService
{
    public class InitDatabase
    {
        private static void Init (AppDbContext context)
        {
            try
            {
                context.Database.Migrate();
            }
            catch (Exception exception)
            {
                // The hub does not start on a schema that could not be migrated.
                throw new InvalidOperationException("Migrating the database failed.", exception);
            }
        }

        public static void RegisterServices(IServiceCollection services, IConfigurationRoot configuration, string? externalConnection = null)
        {
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // On Windows, a configured "Data Source=%PROGRAMDATA%\MibeNex\MibeNex.db" becomes "Data
            // Source=C:\ProgramData\MibeNex\MibeNex.db"; without a DefaultConnection entry the file is
            // MibeNex.db relative to the working directory.
            string dbPath = configuration.GetConnectionString("DefaultConnection")?.Replace("%PROGRAMDATA%", programData) ?? "Data Source=MibeNex.db";

            services.AddDbContext<AppDbContext>(options =>
            {
                // A non-null externalConnection replaces the configured connection string
                // entirely.
                options.UseSqlite(externalConnection ?? dbPath);
                options.ConfigureWarnings(warnings =>
                {
                    warnings.Log(RelationalEventId.MultipleCollectionIncludeWarning);
                });
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            services.AddScoped<DbContext, AppDbContext>();
            services.AddScoped<IUnitOfWork, UnitOfWork>();
            // The executor is a singleton, so it cannot hold a scoped unit of work; it creates a
            // scope per call instead.
            services.AddSingleton<IUnitOfWorkExecutor, UnitOfWorkExecutor>();
            services.AddScoped(typeof(IRepo<,>), typeof(GenericRepo<,>));
        }

        public static void ConfigureServices(IServiceProvider provider)
        {
            // The scope owns the context, so the context is disposed once migrations finish.
            using var scope = provider.CreateScope();

            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            Init(context);
        }
    }
}
