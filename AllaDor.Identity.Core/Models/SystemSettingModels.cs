/*
 * The system setting models: a setting is a value under a string id.
 */
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Core.Models;

public class SystemSettingUpdate
{
    public string? Value { get; set; }
}

public class SystemSettingCreate : SystemSettingUpdate
{
    public string Id { get; set; } = string.Empty;
}

public class SystemSettingCreateOrUpdate : SystemSettingUpdate, IEntityWithId<string>
{
    public string Id { get; set; } = string.Empty;
}

public class SystemSetting : SystemSettingCreateOrUpdate
{
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset LastModified { get; set; }
}
