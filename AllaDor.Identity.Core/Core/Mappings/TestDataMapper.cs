/*
 * Turns each kind of generated test item into the create model the identity services accept; the
 * Mapper attribute has Riok.Mapperly supply the bodies of these partial methods.
 */
using MibeNex.Identity.Core.Models;
using Riok.Mapperly.Abstractions;
using TestData.Identity.Models;

namespace MibeNex.Identity.Core.Mappings
{
    [Mapper]
    public partial class TestDataMapper
    {
        public partial UserCreate ToUserCreate(TestUser source);
        public partial UserGroupCreate ToUserGroupCreate(TestUserGroup source);
        public partial RoleCreate ToRoleCreate(TestRole source);
        public partial PermissionSetCreate ToPermissionSetCreate(TestPermissionSet source);
        public partial PermissionCreate ToPermissionCreate(TestPermission source);
    }
}
