/*
 * Creates the initial schema (Up) and rolls it back by dropping all twenty-five tables it created, which deletes every
 * stored row with them. The drop order matters: tables that may point at others go first, and the
 * tables they point at go last.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MibeNexService.Migrations;

/// <inheritdoc />
public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Up creates the fifteen tables that hold no foreign keys first and the ten that do
        // afterwards, so every principal table named by a later ForeignKey call already exists
        // when its dependent is created. Column types follow the EF Core SQLite mapping: Guid and
        // DateTimeOffset are stored as TEXT, bool as INTEGER 0 or 1, and byte[] as BLOB. The seed
        // rows and then the indexes are added only after all tables are in place.
        migrationBuilder.CreateTable(
            name: "ConfigStoreEntity",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", nullable: false),
                Value = table.Column<byte[]>(type: "BLOB", nullable: true),
                VersionCounter = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // The key is a caller-chosen string rather than a generated number, so writing a
                // second row with an Id that already exists fails with a primary key violation.
                // Value may be null, while VersionCounter always needs a number.
                table.PrimaryKey("PK_ConfigStoreEntity", x => x.Id);
            });

        // This table is the principal for four dependents created further down (attributes,
        // relationships, state and resource tags), so its Guid Id is the value those rows point
        // at. All nine columns are non-null, and none of them has a default, so every insert must
        // supply each one.
        migrationBuilder.CreateTable(
            name: "GenericResourceEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                LocalId = table.Column<string>(type: "TEXT", nullable: false),
                DNSNameOrIP = table.Column<string>(type: "TEXT", nullable: false),
                Port = table.Column<int>(type: "INTEGER", nullable: false),
                UseHttps = table.Column<bool>(type: "INTEGER", nullable: false),
                Version = table.Column<string>(type: "TEXT", nullable: false),
                ProxyPath = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // A Guid key has no Autoincrement annotation, so the database generates no value
                // here; each inserted row must already carry its own Id.
                table.PrimaryKey("PK_GenericResourceEntity", x => x.Id);
            });

        // No other table references this one and it references none, so its place in both the
        // create order and the drop order is free. RenamedDummyElement is an ordinary non-null
        // TEXT column like Name and Description.
        migrationBuilder.CreateTable(
            name: "MediaChannelEntity",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                RenamedDummyElement = table.Column<string>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY
                // AUTOINCREMENT, so SQLite hands out increasing ids and never reuses a deleted
                // one: after rows 1, 2 and 3 are inserted and row 3 is deleted, the next insert
                // gets 4, not 3.
                table.PrimaryKey("PK_MediaChannelEntity", x => x.Id);
            });

        // SQLite does not enforce the declared length of a TEXT column, so maxLength 255 and 512
        // do not stop the database itself from storing a longer Name, Description or Path.
        // Attributes is the only column here that may be null.
        migrationBuilder.CreateTable(
            name: "PermissionEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                Path = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                Attributes = table.Column<string>(type: "TEXT", nullable: true),
                CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // A unique index on Name is added near the end of Up, so two permissions cannot
                // share a Name; Path carries no such rule, and two rows may hold the same Path.
                table.PrimaryKey("PK_PermissionEntity", x => x.Id);
            });

        // Permission sets are linked many-to-many to permissions and to roles through two join
        // tables created later; deleting a set removes its rows in both join tables by cascade but
        // leaves the permissions and roles themselves.
        migrationBuilder.CreateTable(
            name: "PermissionSetEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                IsSystemGenerated = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PermissionSetEntity", x => x.Id);
            });

        // ServiceId is a Guid with no ForeignKey call, so the database does not check that it
        // matches any row. Root and Key get no index and no uniqueness rule, so the same Root and
        // Key pair may appear in many rows.
        migrationBuilder.CreateTable(
            name: "ResourceEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Root = table.Column<string>(type: "TEXT", nullable: false),
                Key = table.Column<string>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                ResourceJSonData = table.Column<string>(type: "TEXT", nullable: false),
                ServiceId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ResourceEntity", x => x.Id);
            });

        // HasAllResources and IsSystemGenerated are plain flag columns with no constraint tied to
        // them. Two tables point here: the role join table with cascade delete, and
        // AssignedResourceEntity with a foreign key that does not cascade.
        migrationBuilder.CreateTable(
            name: "ResourceGroupEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                HasAllResources = table.Column<bool>(type: "INTEGER", nullable: false),
                IsSystemGenerated = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ResourceGroupEntity", x => x.Id);
            });

        // Roles are the principal for three join tables, linking them to permission sets, resource
        // groups and user groups. Deleting a role removes its link rows in all three by cascade,
        // while the linked sets, groups and user groups stay.
        migrationBuilder.CreateTable(
            name: "RoleEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                IsSystemGenerated = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RoleEntity", x => x.Id);
            });

        // TimeoutTicks is a long stored as a 64-bit SQLite INTEGER. Id is generated by
        // autoincrement, and nothing in the schema limits this table to a single row.
        migrationBuilder.CreateTable(
            name: "ServiceDiscoverySettingsEntity",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                TimeoutTicks = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ServiceDiscoverySettingsEntity", x => x.Id);
            });

        // The key is a caller-chosen string, so saving a setting with an existing Id clashes with
        // the primary key instead of adding a row. Value may be null, so a setting can exist
        // without a value, but CreatedOn and LastModified have no database default and must be
        // supplied on each insert.
        migrationBuilder.CreateTable(
            name: "SystemSettingEntity",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                Value = table.Column<string>(type: "TEXT", nullable: true),
                CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SystemSettingEntity", x => x.Id);
            });

        // Seven rows are seeded into this table further down. ResourceTagEntity points here with
        // cascade delete, so removing a tag also removes every ResourceTagEntity row that uses it.
        migrationBuilder.CreateTable(
            name: "TagEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                TagCategory = table.Column<string>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TagEntity", x => x.Id);
            });

        // LastTransactionId is a 32-bit int column and Root is free text; neither has an index or
        // uniqueness rule, and the table takes part in no foreign key in either direction.
        migrationBuilder.CreateTable(
            name: "TransactionEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                LastTransactionId = table.Column<int>(type: "INTEGER", nullable: false),
                Root = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransactionEntity", x => x.Id);
            });

        // The string Id is the primary key, so recording the same Id a second time fails with a
        // primary key violation, which gives a database-level check that each Id is stored only
        // once. ExpiresAt has no index, and the schema itself never removes rows.
        migrationBuilder.CreateTable(
            name: "UsedRefreshTokenEntity",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                ConsumedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UsedRefreshTokenEntity", x => x.Id);
            });

        // Email gets a unique index and Status a plain index further down. Status and
        // FailedAuthentications are stored as integers, and PasswordHash, like every other column
        // here, must be non-null.
        migrationBuilder.CreateTable(
            name: "UserEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Email = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                FirstName = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                LastName = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                Phone = table.Column<string>(type: "TEXT", nullable: false),
                PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                FailedAuthentications = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The unique Email index uses SQLite's default BINARY collation, which compares
                // case-sensitively, so two addresses that differ only in letter case count as
                // distinct and may both be stored.
                table.PrimaryKey("PK_UserEntity", x => x.Id);
            });

        // User groups are linked many-to-many to users and to roles through the two join tables
        // created last in Up; deleting a group removes its link rows in both.
        migrationBuilder.CreateTable(
            name: "UserGroupEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                IsSystemGenerated = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UserGroupEntity", x => x.Id);
            });

        // Id is a long, so this is the only autoincrement key declared as 64-bit. Nothing makes
        // the pair of ResourceId and Key unique, so the same Key may be stored twice for one
        // resource.
        migrationBuilder.CreateTable(
            name: "AttributeEntity",
            columns: table => new
            {
                Id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                ResourceId = table.Column<Guid>(type: "TEXT", nullable: false),
                IsSystemDefined = table.Column<bool>(type: "INTEGER", nullable: false),
                Key = table.Column<string>(type: "TEXT", nullable: false),
                Value = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AttributeEntity", x => x.Id);
                // Cascade means deleting a GenericResourceEntity row also deletes every attribute
                // whose ResourceId points at it, so attributes never outlive their resource.
                table.ForeignKey(
                    name: "FK_AttributeEntity_GenericResourceEntity_ResourceId",
                    column: x => x.ResourceId,
                    principalTable: "GenericResourceEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Both foreign keys of this table point at the same GenericResourceEntity table, but with
        // different delete rules, so deleting a resource behaves differently depending on which
        // side of a relationship it sits on.
        migrationBuilder.CreateTable(
            name: "ResourceRelationshipEntity",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                ParentId = table.Column<Guid>(type: "TEXT", nullable: false),
                ChildId = table.Column<Guid>(type: "TEXT", nullable: false),
                RelationshipType = table.Column<string>(type: "TEXT", nullable: false),
                IsSystemDefined = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ResourceRelationshipEntity", x => x.Id);
                // When a child resource is deleted, every relationship row naming it as ChildId is
                // deleted along with it.
                table.ForeignKey(
                    name: "FK_ResourceRelationshipEntity_GenericResourceEntity_ChildId",
                    column: x => x.ChildId,
                    principalTable: "GenericResourceEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Restrict refuses to delete a resource that is still the ParentId of any row. For
                // example, with a row where ParentId is A and ChildId is B, deleting B removes the
                // row by cascade, but deleting A fails until that row is gone.
                table.ForeignKey(
                    name: "FK_ResourceRelationshipEntity_GenericResourceEntity_ParentId",
                    column: x => x.ParentId,
                    principalTable: "GenericResourceEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // DisconnectTime is the only nullable time column here, so a row can record a connection
        // that has not ended; ConnectTime and LastPing must always be set.
        migrationBuilder.CreateTable(
            name: "ResourceStateEntity",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                ConnectTime = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                LastPing = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                DisconnectTime = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                State = table.Column<int>(type: "INTEGER", nullable: false),
                ResourceId = table.Column<Guid>(type: "TEXT", nullable: false),
                StateMessage = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ResourceStateEntity", x => x.Id);
                // Deleting the resource deletes its state row too. Together with the unique index
                // on ResourceId created later, this keeps at most one state row per resource.
                table.ForeignKey(
                    name: "FK_ResourceStateEntity_GenericResourceEntity_ResourceId",
                    column: x => x.ResourceId,
                    principalTable: "GenericResourceEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This join table holds only the two foreign key columns, one row per link between a
        // permission and a permission set.
        migrationBuilder.CreateTable(
            name: "PermissionEntityPermissionSetEntity",
            columns: table => new
            {
                PermissionSetsId = table.Column<Guid>(type: "TEXT", nullable: false),
                PermissionsId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The composite key stores each pair once, so inserting the same permission into
                // the same set a second time fails. The key leads with PermissionSetsId, so a
                // search by set can use it, while the index on PermissionsId added later serves a
                // search in the other direction.
                table.PrimaryKey("PK_PermissionEntityPermissionSetEntity", x => new { x.PermissionSetsId, x.PermissionsId });
                // Deleting a permission removes only its link rows here; the permission sets it
                // belonged to stay.
                table.ForeignKey(
                    name: "FK_PermissionEntityPermissionSetEntity_PermissionEntity_PermissionsId",
                    column: x => x.PermissionsId,
                    principalTable: "PermissionEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting a permission set removes only its link rows here; the permissions stay
                // in PermissionEntity.
                table.ForeignKey(
                    name: "FK_PermissionEntityPermissionSetEntity_PermissionSetEntity_PermissionSetsId",
                    column: x => x.PermissionSetsId,
                    principalTable: "PermissionSetEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // ResourceId has an index but no ForeignKey call, so the database does not check that it
        // names an existing resource. ResourceGroupId is nullable, so an assigned resource may
        // belong to no group.
        migrationBuilder.CreateTable(
            name: "AssignedResourceEntity",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ResourceId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                ResourceGroupId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AssignedResourceEntity", x => x.Id);
                // No onDelete is given, so the rule is ReferentialAction.NoAction: deleting a
                // resource group that is still named by an assigned resource fails, unlike the
                // cascading join tables. Rows whose ResourceGroupId is null are not checked at
                // all.
                table.ForeignKey(
                    name: "FK_AssignedResourceEntity_ResourceGroupEntity_ResourceGroupId",
                    column: x => x.ResourceGroupId,
                    principalTable: "ResourceGroupEntity",
                    principalColumn: "Id");
            });

        migrationBuilder.CreateTable(
            name: "PermissionSetEntityRoleEntity",
            columns: table => new
            {
                PermissionSetsId = table.Column<Guid>(type: "TEXT", nullable: false),
                RolesId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Each permission set and role pair is stored once; the key leads with
                // PermissionSetsId, and the later index on RolesId covers searches by role.
                table.PrimaryKey("PK_PermissionSetEntityRoleEntity", x => new { x.PermissionSetsId, x.RolesId });
                table.ForeignKey(
                    name: "FK_PermissionSetEntityRoleEntity_PermissionSetEntity_PermissionSetsId",
                    column: x => x.PermissionSetsId,
                    principalTable: "PermissionSetEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Cascade from both sides means deleting either a set or a role removes just the
                // links between them.
                table.ForeignKey(
                    name: "FK_PermissionSetEntityRoleEntity_RoleEntity_RolesId",
                    column: x => x.RolesId,
                    principalTable: "RoleEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "ResourceGroupEntityRoleEntity",
            columns: table => new
            {
                ResourceGroupsId = table.Column<Guid>(type: "TEXT", nullable: false),
                RolesId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Each resource group and role pair is stored once; the index on RolesId added
                // later covers searches starting from the role.
                table.PrimaryKey("PK_ResourceGroupEntityRoleEntity", x => new { x.ResourceGroupsId, x.RolesId });
                table.ForeignKey(
                    name: "FK_ResourceGroupEntityRoleEntity_ResourceGroupEntity_ResourceGroupsId",
                    column: x => x.ResourceGroupsId,
                    principalTable: "ResourceGroupEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting a role drops its group links here as well as its links in the other two
                // role join tables.
                table.ForeignKey(
                    name: "FK_ResourceGroupEntityRoleEntity_RoleEntity_RolesId",
                    column: x => x.RolesId,
                    principalTable: "RoleEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Unlike the four join tables, this one has its own autoincrement Id and no unique index
        // on ResourceId and TagId together, so the same tag can be attached to one resource more
        // than once, each time as a separate row.
        migrationBuilder.CreateTable(
            name: "ResourceTagEntity",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                ResourceId = table.Column<Guid>(type: "TEXT", nullable: false),
                TagId = table.Column<Guid>(type: "TEXT", nullable: false),
                IsSystemDefined = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ResourceTagEntity", x => x.Id);
                // Deleting a resource removes all of its tag rows.
                table.ForeignKey(
                    name: "FK_ResourceTagEntity_GenericResourceEntity_ResourceId",
                    column: x => x.ResourceId,
                    principalTable: "GenericResourceEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting a tag, including a seeded one, removes every ResourceTagEntity row that
                // uses it.
                table.ForeignKey(
                    name: "FK_ResourceTagEntity_TagEntity_TagId",
                    column: x => x.TagId,
                    principalTable: "TagEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "RoleEntityUserGroupEntity",
            columns: table => new
            {
                GroupsId = table.Column<Guid>(type: "TEXT", nullable: false),
                RolesId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Here the key leads with GroupsId, so a search by user group uses it, and the
                // later index on RolesId serves searches by role.
                table.PrimaryKey("PK_RoleEntityUserGroupEntity", x => new { x.GroupsId, x.RolesId });
                table.ForeignKey(
                    name: "FK_RoleEntityUserGroupEntity_RoleEntity_RolesId",
                    column: x => x.RolesId,
                    principalTable: "RoleEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_RoleEntityUserGroupEntity_UserGroupEntity_GroupsId",
                    column: x => x.GroupsId,
                    principalTable: "UserGroupEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Its key leads with GroupsId, so listing a group's users uses the primary key, while the
        // index on UsersId added later serves listing a user's groups.
        migrationBuilder.CreateTable(
            name: "UserEntityUserGroupEntity",
            columns: table => new
            {
                GroupsId = table.Column<Guid>(type: "TEXT", nullable: false),
                UsersId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UserEntityUserGroupEntity", x => new { x.GroupsId, x.UsersId });
                table.ForeignKey(
                    name: "FK_UserEntityUserGroupEntity_UserEntity_UsersId",
                    column: x => x.UsersId,
                    principalTable: "UserEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Cascade from both sides means deleting a user or a user group removes only the
                // membership rows between them.
                table.ForeignKey(
                    name: "FK_UserEntityUserGroupEntity_UserGroupEntity_GroupsId",
                    column: x => x.GroupsId,
                    principalTable: "UserGroupEntity",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // The seven tags get fixed Guids written into this migration, so each one has the same Id
        // in every database this migration creates and code can find it by Id. The insert runs
        // only after TagEntity exists.
        migrationBuilder.InsertData(
            table: "TagEntity",
            columns: new[] { "Id", "Description", "Name", "TagCategory" },
            values: new object[,]
            {
                { new Guid("229755c7-c150-4de7-95af-73d1c65a2020"), "", "device", "" },
                { new Guid("5a9dc800-2b82-4e54-8a89-e3ef09cb9684"), "", "mediachannel", "" },
                { new Guid("5bc3f0f4-6557-4f69-923e-3650ef844319"), "", "pluginloader", "" },
                { new Guid("5e3105fc-ac88-4e2c-aec3-b277040cae29"), "", "service", "" },
                { new Guid("9cb6fac4-b391-42ec-8ecf-08edf396df83"), "", "gcorewebapi", "" },
                { new Guid("a026b9d9-a880-41e9-b4a6-d11549afd160"), "", "ginsights", "" },
                { new Guid("d752a407-271b-478e-ab68-464defe8e3fe"), "", "virtualresource", "" }
            });

        // Indexing a foreign key column lets SQLite find the dependent rows of a group without a
        // full scan, both when reading and when the NoAction rule is checked on delete.
        migrationBuilder.CreateIndex(
            name: "IX_AssignedResourceEntity_ResourceGroupId",
            table: "AssignedResourceEntity",
            column: "ResourceGroupId");

        // ResourceId carries no foreign key, but this index still lets lookups by resource avoid a
        // full scan.
        migrationBuilder.CreateIndex(
            name: "IX_AssignedResourceEntity_ResourceId",
            table: "AssignedResourceEntity",
            column: "ResourceId");

        // Speeds up finding a resource's attributes and the cascade delete that removes them.
        migrationBuilder.CreateIndex(
            name: "IX_AttributeEntity_ResourceId",
            table: "AttributeEntity",
            column: "ResourceId");

        // A second permission with an existing Name is rejected by this unique index, with the
        // same case-sensitive comparison as for Email.
        migrationBuilder.CreateIndex(
            name: "IX_PermissionEntity_Name",
            table: "PermissionEntity",
            column: "Name",
            unique: true);

        // Covers searches by permission, which the composite key leading with PermissionSetsId
        // cannot serve.
        migrationBuilder.CreateIndex(
            name: "IX_PermissionEntityPermissionSetEntity_PermissionsId",
            table: "PermissionEntityPermissionSetEntity",
            column: "PermissionsId");

        // Two permission sets cannot share a Name.
        migrationBuilder.CreateIndex(
            name: "IX_PermissionSetEntity_Name",
            table: "PermissionSetEntity",
            column: "Name",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PermissionSetEntityRoleEntity_RolesId",
            table: "PermissionSetEntityRoleEntity",
            column: "RolesId");

        // Two resource groups cannot share a Name.
        migrationBuilder.CreateIndex(
            name: "IX_ResourceGroupEntity_Name",
            table: "ResourceGroupEntity",
            column: "Name",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ResourceGroupEntityRoleEntity_RolesId",
            table: "ResourceGroupEntityRoleEntity",
            column: "RolesId");

        // Lets the cascade on ChildId find the relationship rows to delete without a full scan.
        migrationBuilder.CreateIndex(
            name: "IX_ResourceRelationshipEntity_ChildId",
            table: "ResourceRelationshipEntity",
            column: "ChildId");

        // Lets the Restrict check on ParentId find blocking rows without a full scan.
        migrationBuilder.CreateIndex(
            name: "IX_ResourceRelationshipEntity_ParentId",
            table: "ResourceRelationshipEntity",
            column: "ParentId");

        // Being unique, this index turns the state foreign key into a one-to-one link: a second
        // state row for the same resource is refused.
        migrationBuilder.CreateIndex(
            name: "IX_ResourceStateEntity_ResourceId",
            table: "ResourceStateEntity",
            column: "ResourceId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ResourceTagEntity_ResourceId",
            table: "ResourceTagEntity",
            column: "ResourceId");

        migrationBuilder.CreateIndex(
            name: "IX_ResourceTagEntity_TagId",
            table: "ResourceTagEntity",
            column: "TagId");

        // Two roles cannot share a Name.
        migrationBuilder.CreateIndex(
            name: "IX_RoleEntity_Name",
            table: "RoleEntity",
            column: "Name",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_RoleEntityUserGroupEntity_RolesId",
            table: "RoleEntityUserGroupEntity",
            column: "RolesId");

        // Email is unique per user, compared case-sensitively.
        migrationBuilder.CreateIndex(
            name: "IX_UserEntity_Email",
            table: "UserEntity",
            column: "Email",
            unique: true);

        // Not unique: many users may share a Status value, and the index only speeds up filtering
        // by it.
        migrationBuilder.CreateIndex(
            name: "IX_UserEntity_Status",
            table: "UserEntity",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_UserEntityUserGroupEntity_UsersId",
            table: "UserEntityUserGroupEntity",
            column: "UsersId");

        // Two user groups cannot share a Name.
        migrationBuilder.CreateIndex(
            name: "IX_UserGroupEntity_Name",
            table: "UserGroupEntity",
            column: "Name",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables with combined names, such as those joining two entities, and other tables that
        // may depend on others are dropped first. This way no table is removed while a table that
        // may still reference it exists.
        migrationBuilder.DropTable(
            name: "AssignedResourceEntity");

        // SQLite drops a table's indexes together with the table, so Down needs no DropIndex calls
        // for the indexes Up created. AttributeEntity points at GenericResourceEntity, which is
        // dropped only further down.
        migrationBuilder.DropTable(
            name: "AttributeEntity");

        // ConfigStoreEntity takes part in no foreign key, so it could be dropped at any point.
        migrationBuilder.DropTable(
            name: "ConfigStoreEntity");

        migrationBuilder.DropTable(
            name: "MediaChannelEntity");

        // Must go before PermissionEntity and PermissionSetEntity, which it references.
        migrationBuilder.DropTable(
            name: "PermissionEntityPermissionSetEntity");

        // Must go before PermissionSetEntity and RoleEntity, which it references.
        migrationBuilder.DropTable(
            name: "PermissionSetEntityRoleEntity");

        // ResourceEntity has no foreign keys, so its position is free.
        migrationBuilder.DropTable(
            name: "ResourceEntity");

        migrationBuilder.DropTable(
            name: "ResourceGroupEntityRoleEntity");

        // This table's Restrict key on ParentId points at GenericResourceEntity, so it must be
        // gone before that table is dropped.
        migrationBuilder.DropTable(
            name: "ResourceRelationshipEntity");

        migrationBuilder.DropTable(
            name: "ResourceStateEntity");

        // Goes before both TagEntity and GenericResourceEntity, the two tables it references.
        migrationBuilder.DropTable(
            name: "ResourceTagEntity");

        // Goes before RoleEntity and UserGroupEntity, which it references.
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

        // UsedRefreshTokenEntity has no foreign keys; dropping it forgets every recorded Id.
        migrationBuilder.DropTable(
            name: "UsedRefreshTokenEntity");

        // From here on, only tables named inside the earlier combined names remain. Moving any of
        // them above those combined tables would break the dependents-first order.
        migrationBuilder.DropTable(
            name: "PermissionEntity");

        // Dropped only after both join tables that reference it are gone.
        migrationBuilder.DropTable(
            name: "PermissionSetEntity");

        // Dropped only after AssignedResourceEntity, whose NoAction key points here, and after its
        // role join table.
        migrationBuilder.DropTable(
            name: "ResourceGroupEntity");

        // Dropped after all four tables that reference it: attributes, relationships, state and
        // resource tags.
        migrationBuilder.DropTable(
            name: "GenericResourceEntity");

        // The seeded tag rows go with the table, and its one dependent, ResourceTagEntity, is
        // already gone.
        migrationBuilder.DropTable(
            name: "TagEntity");

        // All three role join tables are dropped above, so no table still references RoleEntity.
        migrationBuilder.DropTable(
            name: "RoleEntity");

        // UserEntityUserGroupEntity, its only dependent, is already dropped above.
        migrationBuilder.DropTable(
            name: "UserEntity");

        // UserGroupEntity goes last because UserEntity and RoleEntity were each paired with it in
        // earlier combined tables.
        migrationBuilder.DropTable(
            name: "UserGroupEntity");
    }
}
