/*
 * Makes random test items on demand: CreateTestItem draws items until one passes the caller's
 * check (a name or email not taken yet).
 */
using TestData.Identity.Interfaces;
using TestData.Identity.Models;

namespace TestData.Identity.Interfaces
{
    /// <summary>
    /// Lets a caller supply the numbers that TestDataService draws, so fixed numbers give fixed
    /// names.
    /// </summary>
    public interface IRandomGenerator
    {
        /// <summary>
        /// Must return a value from 0 to maxValue - 1, because the result indexes Words and a value
        /// of Words.Length or more throws there.
        /// </summary>
        int Next(int maxValue);
    }

    public interface ITestDataService<T>
    {
        T CreateTestItem(Func<T, bool> isAccepted);
    }

    public interface ITestUsersDataService : ITestDataService<TestUser> { }
    public interface ITestUserGroupsDataService : ITestDataService<TestUserGroup> { }
    public interface ITestRolesDataService : ITestDataService<TestRole> { }
    public interface ITestPermissionSetsDataService : ITestDataService<TestPermissionSet> { }
    public interface ITestPermissionsDataService : ITestDataService<TestPermission> { }
}

namespace TestData.Identity.Services
{
    public class RandomGenerator : IRandomGenerator
    {
        /// <summary>
        /// Random.Shared may be used from several threads at once, and Next(maxValue) already
        /// excludes maxValue.
        /// </summary>
        public int Next(int maxValue) => Random.Shared.Next(maxValue);
    }

    public abstract class TestDataService<T>(IRandomGenerator random) : ITestDataService<T>
    {
        private static readonly string[] Words = ["Alpha", "Bravo", "Delta", "Echo", "Falcon", "Harbor", "Nova", "Orion", "Pixel", "Quartz", "River", "Sierra"];

        /// <summary>
        /// Each pass draws a fresh item and asks isAccepted. With 12 words and 1,000,000 numbers
        /// there are at most 12,000,000 distinct names, and if the check rejects every one the loop
        /// keeps running.
        /// </summary>
        public T CreateTestItem(Func<T, bool> isAccepted)
        {
            while (true)
            {
                // The word is drawn before the number, and D6 pads the number to six digits:
                // Words[3] and 42 give "Echo 000042". Every name is therefore one word, one space
                // and six digits.
                var item = Create($"{Words[random.Next(Words.Length)]} {random.Next(1_000_000):D6}");
                if (isAccepted(item))
                    return item;
            }
        }

        protected abstract T Create(string name);
    }

    public class TestUsersDataService(IRandomGenerator random) : TestDataService<TestUser>(random), ITestUsersDataService
    {
        protected override TestUser Create(string name) => new()
        {
            Email = name.Replace(' ', '.').ToLowerInvariant() + "@prefill.example",
            FirstName = name.Split(' ')[0],
            LastName = name.Split(' ')[1],
            Phone = "+49 " + name.Split(' ')[1]
        };
    }

    public class TestUserGroupsDataService(IRandomGenerator random) : TestDataService<TestUserGroup>(random), ITestUserGroupsDataService
    {
        /// <summary>
        /// The prefixes keep the names of different kinds apart even when two kinds get the same
        /// draw.
        /// </summary>
        protected override TestUserGroup Create(string name) => new() { Name = "Group " + name, Description = "Test user group" };
    }

    public class TestRolesDataService(IRandomGenerator random) : TestDataService<TestRole>(random), ITestRolesDataService
    {
        protected override TestRole Create(string name) => new() { Name = "Role " + name, Description = "Test role" };
    }

    public class TestPermissionSetsDataService(IRandomGenerator random) : TestDataService<TestPermissionSet>(random), ITestPermissionSetsDataService
    {
        protected override TestPermissionSet Create(string name) => new() { Name = "Permission set " + name, Description = "Test permission set" };
    }

    public class TestPermissionsDataService(IRandomGenerator random) : TestDataService<TestPermission>(random), ITestPermissionsDataService
    {
        protected override TestPermission Create(string name) => new() { Name = "Permission " + name, Description = "Test permission", Path = "Test/" + name };
    }
}
