/*
 * Exposes system settings through the generic list controller, keyed by string instead of Guid.
 * The base class performs the data operations through the system setting service. This subclass
 * supplies the access rights and maps every stored entity to the same SystemSetting model for
 * created, single and list responses.
 */
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Permissions;

namespace MibeNex.Identity.Controllers
{
    [ApiController]
    public class SystemSettingsController : GenericListControllerBase<SystemSettingCreate, SystemSettingUpdate, SystemSettingEntity, SystemSetting, SystemSetting, SystemSetting, SystemSettingCreateOrUpdate, string>
    {
        readonly IdentityMapper _identityMapper;
        public override Guid EditPermission => SystemandSecurityPermissions.EditSystemSettingsID;
        /// <summary>
        /// Viewing requires the same edit-system-settings right as editing, so there is no separate
        /// read-only right for this list.
        /// </summary>
        public override Guid ViewPermission => SystemandSecurityPermissions.EditSystemSettingsID;
        public SystemSettingsController(IManagementService service, IdentityMapper mapper) : base(service, service.SystemSettingService)
        {
            _identityMapper = mapper;
        }

        protected override SystemSetting MapToCreatedItem(SystemSettingEntity entity) => _identityMapper.ToSystemSetting(entity);
        protected override SystemSetting MapToSingleItem(SystemSettingEntity entity) => _identityMapper.ToSystemSetting(entity);

        protected override SystemSetting MapToListItem(SystemSettingEntity entity) => _identityMapper.ToSystemSetting(entity);
    }
}
