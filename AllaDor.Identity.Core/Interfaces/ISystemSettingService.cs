using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Interfaces;

/// <summary>
/// System settings keyed by string id rather than Guid, with an added generic lookup that takes a
/// default value of the requested type.
/// </summary>
public interface ISystemSettingService : 
    IListService<SystemSettingCreate, SystemSettingUpdate, SystemSettingEntity, SystemSettingCreateOrUpdate, string>
{
    public new Task<T> GetByIdAsync<T>(string id, T defaultValue);
}
