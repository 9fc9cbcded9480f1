/*
 * Manages resource groups and the resources assigned to them, on top of the generic list service
 * base class. Groups get name validation. The group named "Default Administrator Resources" is
 * refused for edit and delete when it is system generated. The add, delete and set methods load a
 * group by id and refuse groups with HasAllResources set. They keep each change in step in two
 * places: the assigned-resource repo and the group's in-memory Resources collection. Set deletes
 * every assignment and then reuses the add path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AllaDor.Identity.Interfaces;
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace MibeNex.Identity.Services
{
    public class ResourceGroupService : BaseListServiceKeyGuid<ResourceGroupCreate, ResourceGroupUpdate, ResourceGroupEntity, ResourceGroupCreateOrUpdate>, IResourceGroupService
    {
        private readonly IdentityMapper _identityMapper;
        /// <summary>
        /// Separate repository for assignment rows, which are added and deleted directly rather
        /// than only through the group.
        /// </summary>
        private readonly IRepo<AssignedResourceEntity, Guid> resourcesRepo;

        public ResourceGroupService(
            ILogger<ResourceGroupService> logger,
            IdentityMapper mapper,
            IRepo<ResourceGroupEntity, Guid> repo,
            IRepo<AssignedResourceEntity, Guid> resourcesRepo)
            : base(logger, repo)
        {
            _identityMapper = mapper;
            this.resourcesRepo = resourcesRepo ?? throw new ArgumentNullException(nameof(resourcesRepo));
        }

        //###########################################

        public async Task AddResourcesToGroupAsync(Guid id, IEnumerable<ResourceCreate> resources)
        {
            // A missing group throws NotFoundException before any resource is processed.
            var resourceGroup = await GetByIdAsync(id);
            
            if (resourceGroup == null)
            {
                throw new NotFoundException(EntityName, id);
            }

            // A group flagged HasAllResources covers everything, so individual assignments are
            // rejected outright.
            if (resourceGroup.HasAllResources)
            {
                throw new ValidationException($"Resource Group {resourceGroup.Id} has 'HasAllResources' enabled. Individual resource assignments are not allowed.");
            }

            foreach (var resource in resources)
            {
                // Matching is by ResourceId against the collection, which already includes
                // resources added earlier in this loop. A duplicate inside the same input
                // therefore also throws, after the earlier items have been handed to the repo.
                var resourceExists = resourceGroup.Resources.Any(t => t.ResourceId == resource.ResourceId);
                if (resourceExists)
                {
                    throw new ValidationException($"Resource {resource.ResourceId} already exists in the Resource Group {resourceGroup.Id}");
                }

                var resourceEntity = _identityMapper.ToAssignedResourceEntity(resource);
                // Each assignment row gets a fresh Id from GetId, separate from the ResourceId it
                // points to.
                resourceEntity.Id = GetId();
                
                await resourcesRepo.AddAsync(resourceEntity);
                
                // Adding to the collection keeps the duplicate check above accurate for the rest
                // of the loop.
                resourceGroup.Resources.Add(resourceEntity);

                // Called once for every resource added; an empty input never marks the group
                // modified.
                SetModified(resourceGroup);
            }
        }
        
        public async Task DeleteResourcesFromGroupAsync(Guid id, IEnumerable<Guid> resourceIds)
        {
            var resourceGroup = await GetByIdAsync(id);
            
            if (resourceGroup == null)
            {
                throw new NotFoundException(EntityName, id);
            }

            if (resourceGroup.HasAllResources)
            {
                throw new ValidationException($"Resource Group {resourceGroup.Id} has 'HasAllResources' enabled. Individual resource removal is not allowed.");
            }

            foreach (var resourceId in resourceIds)
            {
                // Lookup is by the external ResourceId, but the repo delete below uses the
                // assignment row's own Id. An unknown ResourceId throws, and earlier ids in the
                // same input have already been deleted.
                var resource = resourceGroup.Resources.FirstOrDefault(t => t.ResourceId == resourceId);
                if (resource == null)
                {
                    throw new ValidationException($"Resource {resourceId} not exists in the Resource Group {resourceGroup.Id}");
                }
                
                await resourcesRepo.DeleteAsync(resource.Id);
                
                resourceGroup.Resources.Remove(resource);
                
                SetModified(resourceGroup);
            }
        }

        public async Task SetResourcesToGroupAsync(Guid id, IEnumerable<ResourceCreate> resources)
        {
            var resourceGroup = await GetByIdAsync(id);
            
            if (resourceGroup == null)
            {
                throw new NotFoundException(EntityName, id);
            }

            if (resourceGroup.HasAllResources)
            {
                throw new ValidationException($"Resource Group {resourceGroup.Id} has 'HasAllResources' enabled. Individual resource assignments are not allowed.");
            }
            
            // Every existing assignment row is deleted by its Id before any new ones are added.
            foreach (var assignedResourceEntity in resourceGroup.Resources)
            {
                await resourcesRepo.DeleteAsync(assignedResourceEntity.Id);
            }
            
            // Clearing the collection keeps it in step with the rows just deleted.
            resourceGroup.Resources.Clear();
            
            // The add path looks the group up again and repeats the not-found and HasAllResources
            // checks; an empty input leaves the group with no resources.
            await AddResourcesToGroupAsync(id, resources);
        }
        
        //###########################################

        public override async Task<ResourceGroupEntity> GetByNameAsync(string name, Func<IQueryable<ResourceGroupEntity>, IIncludableQueryable<ResourceGroupEntity, object>> includes = null)
        {
            // Returns null when no group has this name; names are kept unique by the validation
            // below.
            return await Query(includes)
                .Where(t => t.Name == name)
                .FirstOrDefaultAsync();
        }

        //###########################################

        protected override Func<IQueryable<ResourceGroupEntity>, IIncludableQueryable<ResourceGroupEntity, object>> GetIncludeAllFunc()
        {
            // Full loads bring both the roles using the group and its assigned resources.
            return i => i
                .Include(t => t.Roles)
                .Include(t => t.Resources);
        }

        protected override async ValueTask ValidateAddAsync(ResourceGroupCreate create)
        {
            await base.ValidateAddAsync(create);

            if (string.IsNullOrEmpty(create.Name))
            {
                throw new ValidationException($"Name should not be empty");
            }

            // Non-tracking existence check; an exact match on another group's name rejects the
            // add.
            var exists = await Query(disableTracking: true).AnyAsync(t => t.Name == create.Name);

            if (exists)
            {
                throw new ValidationException($"Another Resource Group with name {create.Name} already exists");
            }
        }

        protected override async ValueTask ValidateUpdateAsync(ResourceGroupEntity entity, ResourceGroupUpdate update)
        {
            await base.ValidateUpdateAsync(entity, update);
            
            // Both conditions must hold: a group named "Default Administrator Resources" that is
            // not system generated can still be edited. This check runs before the name checks, so
            // any update to the protected group fails.
            if (entity.IsSystemGenerated && entity.Name == ManagementConstants.AdminResourceGroupName)
            {
                throw new ValidationException($"Edit of {entity.Name} Resource Group is forbidden");
            }
            
            if (string.IsNullOrEmpty(update.Name))
            {
                throw new ValidationException($"Name should not be empty");
            }
            
            // The group itself is excluded, so saving with an unchanged name is allowed.
            var exists = await Query(disableTracking: true).AnyAsync(t => t.Id != entity.Id && t.Name == update.Name);

            if (exists)
            {
                throw new ValidationException($"Another Resource Group with name {update.Name} already exists");
            }
        }
        
        protected override async ValueTask ValidateDeleteAsync(ResourceGroupEntity entity)
        {
            await base.ValidateDeleteAsync(entity);

            // Same protection as for edit: only the system-generated group with this exact name is
            // refused deletion.
            if (entity.IsSystemGenerated && entity.Name == ManagementConstants.AdminResourceGroupName)
            {
                throw new ValidationException($"Delete of {entity.Name} Resource Group is forbidden");
            }
        }

        //###########################################

        protected override ResourceGroupEntity MapToEntity(ResourceGroupCreate create)
        {
            // Field mapping from the create model is left entirely to IdentityMapper.
            return _identityMapper.ToResourceGroupEntity(create);
        }

        protected override void UpdateEntity(ResourceGroupUpdate source, ResourceGroupEntity target)
        {
            // IdentityMapper copies the update model's fields onto the existing entity in place.
            _identityMapper.UpdateResourceGroupEntity(source, target);
        }

        //###########################################

        protected override ResourceGroupCreate MapToCreate(ResourceGroupCreateOrUpdate item)
        {
            return _identityMapper.ToResourceGroupCreate(item);
        }

        protected override ResourceGroupUpdate MapToUpdate(ResourceGroupCreateOrUpdate item)
        {
            return _identityMapper.ToResourceGroupUpdate(item);
        }
    }
}
