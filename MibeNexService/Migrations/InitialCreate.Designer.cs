using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace MibeNexService.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260312100534_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("MibeNex.ConfigStore.Entities.ConfigStoreEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Value")
                        .HasColumnType("BLOB");

                    b.Property<int>("VersionCounter")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ConfigStoreEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.AssignedResourceEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ResourceGroupId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ResourceId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ResourceGroupId");

                    b.HasIndex("ResourceId");

                    b.ToTable("AssignedResourceEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.PermissionEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Attributes")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("PermissionEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.PermissionSetEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSystemGenerated")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("PermissionSetEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.ResourceGroupEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasAllResources")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystemGenerated")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("ResourceGroupEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.RoleEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSystemGenerated")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("RoleEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.SystemSettingEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("SystemSettingEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.UsedRefreshTokenEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("ConsumedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("UsedRefreshTokenEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.UserEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<int>("FailedAuthentications")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FirstName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Email")
                        .IsUnique();

                    b.HasIndex("Status");

                    b.ToTable("UserEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.UserGroupEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSystemGenerated")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("UserGroupEntity");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.AttributeEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystemDefined")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ResourceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ResourceId");

                    b.ToTable("AttributeEntity");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.GenericResourceEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("DNSNameOrIP")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Port")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProxyPath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("UseHttps")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("GenericResourceEntity");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.ResourceRelationshipEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ChildId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSystemDefined")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ParentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RelationshipType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChildId");

                    b.HasIndex("ParentId");

                    b.ToTable("ResourceRelationshipEntity");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.ResourceStateEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("ConnectTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("DisconnectTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastPing")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ResourceId")
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StateMessage")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ResourceId")
                        .IsUnique();

                    b.ToTable("ResourceStateEntity");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.ResourceTagEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystemDefined")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ResourceId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TagId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ResourceId");

                    b.HasIndex("TagId");

                    b.ToTable("ResourceTagEntity");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.ServiceDiscoverySettingsEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("TimeoutTicks")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ServiceDiscoverySettingsEntity");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.TagEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TagCategory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TagEntity");

                    b.HasData(
                        new
                        {
                            Id = new Guid("5e3105fc-ac88-4e2c-aec3-b277040cae29"),
                            Description = "",
                            Name = "service",
                            TagCategory = ""
                        },
                        new
                        {
                            Id = new Guid("229755c7-c150-4de7-95af-73d1c65a2020"),
                            Description = "",
                            Name = "device",
                            TagCategory = ""
                        },
                        new
                        {
                            Id = new Guid("d752a407-271b-478e-ab68-464defe8e3fe"),
                            Description = "",
                            Name = "virtualresource",
                            TagCategory = ""
                        },
                        new
                        {
                            Id = new Guid("5a9dc800-2b82-4e54-8a89-e3ef09cb9684"),
                            Description = "",
                            Name = "mediachannel",
                            TagCategory = ""
                        },
                        new
                        {
                            Id = new Guid("9cb6fac4-b391-42ec-8ecf-08edf396df83"),
                            Description = "",
                            Name = "gcorewebapi",
                            TagCategory = ""
                        },
                        new
                        {
                            Id = new Guid("a026b9d9-a880-41e9-b4a6-d11549afd160"),
                            Description = "",
                            Name = "ginsights",
                            TagCategory = ""
                        },
                        new
                        {
                            Id = new Guid("5bc3f0f4-6557-4f69-923e-3650ef844319"),
                            Description = "",
                            Name = "pluginloader",
                            TagCategory = ""
                        });
                });

            modelBuilder.Entity("MibeNex.ServiceDiscovery.Entities.ResourceEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceJSonData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Root")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ServiceId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("ResourceEntity");
                });

            modelBuilder.Entity("MibeNex.ServiceDiscovery.Entities.TransactionEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("LastTransactionId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Root")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TransactionEntity");
                });

            modelBuilder.Entity("PermissionEntityPermissionSetEntity", b =>
                {
                    b.Property<Guid>("PermissionSetsId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PermissionsId")
                        .HasColumnType("TEXT");

                    b.HasKey("PermissionSetsId", "PermissionsId");

                    b.HasIndex("PermissionsId");

                    b.ToTable("PermissionEntityPermissionSetEntity");
                });

            modelBuilder.Entity("PermissionSetEntityRoleEntity", b =>
                {
                    b.Property<Guid>("PermissionSetsId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RolesId")
                        .HasColumnType("TEXT");

                    b.HasKey("PermissionSetsId", "RolesId");

                    b.HasIndex("RolesId");

                    b.ToTable("PermissionSetEntityRoleEntity");
                });

            modelBuilder.Entity("ResourceGroupEntityRoleEntity", b =>
                {
                    b.Property<Guid>("ResourceGroupsId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RolesId")
                        .HasColumnType("TEXT");

                    b.HasKey("ResourceGroupsId", "RolesId");

                    b.HasIndex("RolesId");

                    b.ToTable("ResourceGroupEntityRoleEntity");
                });

            modelBuilder.Entity("RoleEntityUserGroupEntity", b =>
                {
                    b.Property<Guid>("GroupsId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RolesId")
                        .HasColumnType("TEXT");

                    b.HasKey("GroupsId", "RolesId");

                    b.HasIndex("RolesId");

                    b.ToTable("RoleEntityUserGroupEntity");
                });

            modelBuilder.Entity("SampleModule.Entities.MediaChannelEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RenamedDummyElement")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("MediaChannelEntity");
                });

            modelBuilder.Entity("UserEntityUserGroupEntity", b =>
                {
                    b.Property<Guid>("GroupsId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("UsersId")
                        .HasColumnType("TEXT");

                    b.HasKey("GroupsId", "UsersId");

                    b.HasIndex("UsersId");

                    b.ToTable("UserEntityUserGroupEntity");
                });

            modelBuilder.Entity("MibeNex.Identity.Models.AssignedResourceEntity", b =>
                {
                    b.HasOne("MibeNex.Identity.Models.ResourceGroupEntity", "ResourceGroup")
                        .WithMany("Resources")
                        .HasForeignKey("ResourceGroupId");

                    b.Navigation("ResourceGroup");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.AttributeEntity", b =>
                {
                    b.HasOne("MibeNex.ResourceDiscovery.Entities.GenericResourceEntity", "Resource")
                        .WithMany("Attributes")
                        .HasForeignKey("ResourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Resource");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.ResourceRelationshipEntity", b =>
                {
                    b.HasOne("MibeNex.ResourceDiscovery.Entities.GenericResourceEntity", "Child")
                        .WithMany("ParentRelationships")
                        .HasForeignKey("ChildId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MibeNex.ResourceDiscovery.Entities.GenericResourceEntity", "Parent")
                        .WithMany("ChildRelationships")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Child");

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.ResourceStateEntity", b =>
                {
                    b.HasOne("MibeNex.ResourceDiscovery.Entities.GenericResourceEntity", "Resource")
                        .WithOne("HealthState")
                        .HasForeignKey("MibeNex.ResourceDiscovery.Entities.ResourceStateEntity", "ResourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Resource");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.ResourceTagEntity", b =>
                {
                    b.HasOne("MibeNex.ResourceDiscovery.Entities.GenericResourceEntity", "Resource")
                        .WithMany("ResourceTags")
                        .HasForeignKey("ResourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MibeNex.ResourceDiscovery.Entities.TagEntity", "Tag")
                        .WithMany("ResourceTags")
                        .HasForeignKey("TagId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Resource");

                    b.Navigation("Tag");
                });

            modelBuilder.Entity("PermissionEntityPermissionSetEntity", b =>
                {
                    b.HasOne("MibeNex.Identity.Models.PermissionSetEntity", null)
                        .WithMany()
                        .HasForeignKey("PermissionSetsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MibeNex.Identity.Models.PermissionEntity", null)
                        .WithMany()
                        .HasForeignKey("PermissionsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("PermissionSetEntityRoleEntity", b =>
                {
                    b.HasOne("MibeNex.Identity.Models.PermissionSetEntity", null)
                        .WithMany()
                        .HasForeignKey("PermissionSetsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MibeNex.Identity.Models.RoleEntity", null)
                        .WithMany()
                        .HasForeignKey("RolesId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ResourceGroupEntityRoleEntity", b =>
                {
                    b.HasOne("MibeNex.Identity.Models.ResourceGroupEntity", null)
                        .WithMany()
                        .HasForeignKey("ResourceGroupsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MibeNex.Identity.Models.RoleEntity", null)
                        .WithMany()
                        .HasForeignKey("RolesId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("RoleEntityUserGroupEntity", b =>
                {
                    b.HasOne("MibeNex.Identity.Models.UserGroupEntity", null)
                        .WithMany()
                        .HasForeignKey("GroupsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MibeNex.Identity.Models.RoleEntity", null)
                        .WithMany()
                        .HasForeignKey("RolesId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("UserEntityUserGroupEntity", b =>
                {
                    b.HasOne("MibeNex.Identity.Models.UserGroupEntity", null)
                        .WithMany()
                        .HasForeignKey("GroupsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MibeNex.Identity.Models.UserEntity", null)
                        .WithMany()
                        .HasForeignKey("UsersId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("MibeNex.Identity.Models.ResourceGroupEntity", b =>
                {
                    b.Navigation("Resources");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.GenericResourceEntity", b =>
                {
                    b.Navigation("Attributes");

                    b.Navigation("ChildRelationships");

                    b.Navigation("HealthState")
                        .IsRequired();

                    b.Navigation("ParentRelationships");

                    b.Navigation("ResourceTags");
                });

            modelBuilder.Entity("MibeNex.ResourceDiscovery.Entities.TagEntity", b =>
                {
                    b.Navigation("ResourceTags");
                });
#pragma warning restore 612, 618
        }
    }
}
