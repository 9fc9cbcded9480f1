/*
 * Rolls back the initial schema by dropping all twenty-four tables it created, which deletes every
 * stored row with them. The drop order matters: tables that may point at others go first, and the
 * tables they point at go last.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MibeNexService.Migrations;

/// <inheritdoc />
public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables with combined names, such as those joining two entities, and other tables that
        // may depend on others are dropped first. This way no table is removed while a table that
        // may still reference it exists.
        migrationBuilder.DropTable(
            name: "AssignedResourceEntity");

        migrationBuilder.DropTable(
            name: "AttributeEntity");

        migrationBuilder.DropTable(
            name: "ConfigStoreEntity");

        migrationBuilder.DropTable(
            name: "MediaChannelEntity");

        migrationBuilder.DropTable(
            name: "PermissionEntityPermissionSetEntity");

        migrationBuilder.DropTable(
            name: "PermissionSetEntityRoleEntity");

        migrationBuilder.DropTable(
            name: "ResourceEntity");

        migrationBuilder.DropTable(
            name: "ResourceGroupEntityRoleEntity");

        migrationBuilder.DropTable(
            name: "ResourceRelationshipEntity");

        migrationBuilder.DropTable(
            name: "ResourceStateEntity");

        migrationBuilder.DropTable(
            name: "ResourceTagEntity");

        migrationBuilder.DropTable(
            name: "RoleEntityUserGroupEntity");

        migrationBuilder.DropTable(
            name: "ServiceDiscoverySettingsEntity");

        migrationBuilder.DropTable(
            name: "SystemSettingEntity");

        migrationBuilder.DropTable(
            name: "TransactionEntity");

        migrationBuilder.DropTable(
            name: "UserEntityUserGroupEntity");

        // From here on, only tables named inside the earlier combined names remain. Moving any of
        // them above those combined tables would break the dependents-first order.
        migrationBuilder.DropTable(
            name: "PermissionEntity");

        migrationBuilder.DropTable(
            name: "PermissionSetEntity");

        migrationBuilder.DropTable(
            name: "ResourceGroupEntity");

        migrationBuilder.DropTable(
            name: "GenericResourceEntity");

        migrationBuilder.DropTable(
            name: "TagEntity");

        migrationBuilder.DropTable(
            name: "RoleEntity");

        migrationBuilder.DropTable(
            name: "UserEntity");

        // UserGroupEntity goes last because UserEntity and RoleEntity were each paired with it in
        // earlier combined tables.
        migrationBuilder.DropTable(
            name: "UserGroupEntity");
    }
}
