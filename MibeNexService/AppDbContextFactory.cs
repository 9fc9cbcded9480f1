/*
 * Lets EF Core design-time tools such as dotnet ef create the context without starting the host,
 * reading the same connection string as the running service.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace MibeNexService
{
    public class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
    {
        public AppDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();

            // Load appsettings.json
            var config = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build();

            // Make sure dotnet ef query the program data path
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var connectionString = config.GetConnectionString("DefaultConnection")?.Replace("%PROGRAMDATA%", programData) ?? "Data Source=MibeNex.db"; // For migration reasons relativie path to executing folder

            // Unlike the runtime registration, no warning configuration is applied, so design-time
            // builds keep the EF Core defaults.
            optionsBuilder.UseSqlite(connectionString);

            return new AppDbContext(optionsBuilder.Options);
        }
    }
}
