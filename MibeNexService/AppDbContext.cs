/*
 * Builds the EF Core model by scanning a fixed list of module assemblies: every type implementing
 * IEntity<> becomes an entity type, and every IModelCreator class is instantiated to add its own
 * configuration. A fixed set of tags is then seeded as model data, so it is written by migrations
 * rather than at runtime.
 */
using System.Reflection;
using MibeNex.ResourceDiscovery.Entities;
using MibeNex.Shared.Interfaces;
using Alvezo.MibeNex.Sdk.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MibeNexService
{
    public class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // Assembly.Load throws if any named assembly cannot be found, so each listed module
            // must ship with the service.
            AddEntitiesInModule(modelBuilder, "SampleModule");
            AddEntitiesInModule(modelBuilder, "AllaDor.Identity.Core");
            AddEntitiesInModule(modelBuilder, "AllaDor.ResourceDiscovery");
            AddEntitiesInModule(modelBuilder, "AllaDor.ConfigStore");
            AddPredefinedTags(modelBuilder);
        }

        /// <summary>
        /// It is important to always keep pair of keys and value as they are used through the codebase by their keys
        /// </summary>
        private void AddPredefinedTags(ModelBuilder modelBuilder)
        {
            // Seed rows are compared by key when migrations are generated; changing an Id or Name
            // here produces a migration that updates or replaces the stored row.
            modelBuilder.Entity<TagEntity>().HasData(new List<TagEntity>
            {
                new TagEntity() { Id = PredefinedTags.Service.Key, Name = PredefinedTags.Service.Value,},
                new TagEntity() { Id = PredefinedTags.Device.Key, Name = PredefinedTags.Device.Value,},
                new TagEntity() { Id = PredefinedTags.VirtualResource.Key, Name = PredefinedTags.VirtualResource.Value,},
                new TagEntity() { Id = PredefinedTags.MediaChannel.Key, Name = PredefinedTags.MediaChannel.Value,},
                new TagEntity() { Id = PredefinedTags.GCoreWebAPI.Key, Name = PredefinedTags.GCoreWebAPI.Value,},
                new TagEntity() { Id = PredefinedTags.GInsights.Key, Name = PredefinedTags.GInsights.Value,},
                new TagEntity() { Id = PredefinedTags.PluginLoader.Key, Name = PredefinedTags.PluginLoader.Value,},
            });
        }

        private static void AddEntitiesInModule(ModelBuilder modelBuilder, string moduleAssemblyName)
        {
            Assembly asmb = Assembly.Load(moduleAssemblyName);
            // Matches types whose interfaces include any closed form of IEntity<>, such as
            // IEntity<Guid>.
            var entityTypes = asmb.GetTypes().Where(t => t.GetInterfaces().Any(b =>
                    b.IsGenericType && b.GetGenericTypeDefinition() == typeof(IEntity<>)));
            foreach (var type in entityTypes)
            {
                // Skips types already added by an earlier module or by a creator, since adding the
                // same CLR type twice throws.
                if (modelBuilder.Model.FindEntityType(type) is not null)
                    continue;

                modelBuilder.Model.AddEntityType(type);
            }

            Type modelCreatorType = typeof(IModelCreator);
            // Creators run after this assembly's entities are added, so they can configure keys
            // and relationships on them.
            var assemblyModelCreatorTypes = asmb.GetTypes().Where(t => modelCreatorType.IsAssignableFrom(t) && t.IsClass);
            foreach (var creator in assemblyModelCreatorTypes)
            {
                object instance = Activator.CreateInstance(creator) ?? throw new InvalidOperationException($"{creator.Name} must have a public parameterless constructor.");
                var mCreator = (IModelCreator)instance;
                mCreator.OnModelCreating(modelBuilder);
            }
        }
    }
}
