using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MinoTia.Security.Authorization.PolicyAdministrationPoint;
using Xunit;

namespace MinoTia.Security.Authorization.Tests
{
    /// <summary>
    /// Roles, operations, tasks, entity types, members, permissions and bulk permissions through
    /// the running host on the MariaDB stand-in, and the rules they rest on.
    /// </summary>
    [Collection("host")]
    public class DatabaseTests
    {
        private readonly IAdministrativeFunctions pap;

        public DatabaseTests(HostFixture fixture)
        {
            pap = fixture.Host.Pap;
        }

        private static string Unique(string prefix)
        {
            // Appends the first 12 hex digits of a new GUID, so Unique("role") gives something
            // like role3f2a9c1b0e7d. No name is shared between tests or runs.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private static string UniqueSid()
        {
            // Seeded from a new GUID's hash so each call starts its own sequence. Random.Next(1,
            // int.MaxValue) gives 1 to int.MaxValue - 1, so the result has the form
            // S-1-5-21-a-b-1001.
            Random random = new Random(Guid.NewGuid().GetHashCode());
            return "S-1-5-21-" + random.Next(1, int.MaxValue) + "-" + random.Next(1, int.MaxValue) + "-1001";
        }

        private static List<string> L(params string[] items)
        {
            return new List<string>(items);
        }

        /// <summary>
        /// Returns the sorted permission ids of the role, or an empty array when the policy lacks
        /// it. SingleOrDefault throws if the role is listed twice, so every use also checks that a
        /// policy lists each role once.
        /// </summary>
        private static string[] Permissions(List<Role> policy, string roleId)
        {
            Role role = policy.SingleOrDefault(r => r.Id == roleId);
            return role == null ? new string[0] : role.Permissions.OrderBy(p => p).ToArray();
        }

        [Fact]
        public void RolesAreAddedFoundUpdatedFlaggedAndDeleted()
        {
            string name = Unique("role");
            string id = pap.AddRole(name, "first");
            // A role described Built-in, as the caller roles in CallerTests are. The checks below
            // expect it in GetRoles but not in GetUserDefinedRoles.
            string builtIn = pap.AddRole(Unique("DOMAIN\\user"), "Built-in");

            Assert.Equal(id, pap.GetRoleByName(name).Id);
            Assert.True(pap.UpdateRole(id, name + "x", "second"));
            // Renaming frees the old name, so a lookup under it gives null.
            Assert.Null(pap.GetRoleByName(name));
            Assert.Equal("second", pap.GetRoleByName(name + "x").Description);
            // The lookup that excludes an id finds the role under any other id. A random GUID
            // excludes nothing, while the role's own id hides it.
            Assert.Equal(id, pap.GetRoleByNameExcludingId(name + "x", Guid.NewGuid()).Id);
            Assert.Null(pap.GetRoleByNameExcludingId(name + "x", new Guid(id)));

            // GetRoles(true) lists only roles flagged by AssignRole; DeassignRole removes the flag
            // again.
            Assert.DoesNotContain(pap.GetRoles(true), r => r.Id == id);
            pap.AssignRole(new Guid(id));
            Assert.Contains(pap.GetRoles(true), r => r.Id == id);
            pap.DeassignRole(new Guid(id));
            Assert.DoesNotContain(pap.GetRoles(true), r => r.Id == id);

            Assert.Contains(pap.GetRoles(false), r => r.Id == builtIn);
            Assert.DoesNotContain(pap.GetUserDefinedRoles(false), r => r.Id == builtIn);
            Assert.Contains(pap.GetUserDefinedRoles(false), r => r.Id == id);

            // DeleteRole answers the id of the role it removed.
            Assert.Equal(id, pap.DeleteRole(id));
            Assert.DoesNotContain(pap.GetRoles(false), r => r.Id == id);
        }

        [Fact]
        public void AddRoleOfAnExistingNameAnswersTheEmptyGuidAndKeepsTheRole()
        {
            string name = Unique("role");
            string id = pap.AddRole(name, "first");

            // A second AddRole of the same name answers 00000000-0000-0000-0000-000000000000 and
            // leaves the first role's id and description as they were.
            Assert.Equal(Guid.Empty.ToString(), pap.AddRole(name, "second"));
            Role role = pap.GetRoleByName(name);
            Assert.Equal(id, role.Id);
            Assert.Equal("first", role.Description);
        }

        [Fact]
        public void OperationsAreAddedFoundUpdatedAndDeleted()
        {
            string name = Unique("op");
            string id = pap.AddOperation(name, "first");

            Assert.Contains(pap.GetOperations(), o => o.Id == id && o.Name == name && o.Description == "first");
            // A plain operation is not listed among the tasks.
            Assert.DoesNotContain(pap.GetTasks(), t => t.Id == id);
            Assert.True(pap.UpdateOperation(id, name + "x", "second"));
            Assert.Equal("second", pap.GetOperationByName(name + "x").Description);
            Assert.Equal(id, pap.GetOperationByNameExcludingId(name + "x", Guid.NewGuid()).Id);
            Assert.Null(pap.GetOperationByNameExcludingId(name + "x", new Guid(id)));

            pap.DeleteOperation(id);
            Assert.Null(pap.GetOperationByName(name + "x"));
        }

        [Fact]
        public void TasksHoldTheOperationsAssignedToThem()
        {
            string op1 = pap.AddOperation(Unique("op"), "");
            string op2 = pap.AddOperation(Unique("op"), "");
            string name = Unique("task");
            string task = pap.AddTask(name, "first");

            Assert.Contains(pap.GetTasks(), t => t.Id == task);
            Assert.Equal(task, pap.GetTaskByName(name).Id);
            Assert.True(pap.UpdateTask(task, name + "x", "second"));
            Assert.Equal("second", pap.GetTaskByName(name + "x").Description);
            Assert.Equal(task, pap.GetTaskByNameExcludingId(name + "x", Guid.NewGuid()).Id);
            Assert.Null(pap.GetTaskByNameExcludingId(name + "x", new Guid(task)));

            pap.AssignOperations(L(op1, op2), task);
            // Both sides are sorted because the order GetTaskDefinition returns is not part of
            // what is checked.
            Assert.Equal(new[] { op1, op2 }.OrderBy(x => x), pap.GetTaskDefinition(task).Select(d => d.Id).OrderBy(x => x));
            // IsChild holds for an operation assigned to some task and not for the task itself.
            // Once op1 is deassigned, and once the task is deleted for op2, it turns false.
            Assert.True(pap.IsChild(op1));
            Assert.False(pap.IsChild(task));

            pap.DeassignOperations(L(op1), task);
            Assert.Equal(new[] { op2 }, pap.GetTaskDefinition(task).Select(d => d.Id));
            Assert.False(pap.IsChild(op1));

            pap.DeleteTask(task);
            Assert.Null(pap.GetTaskByName(name + "x"));
            Assert.False(pap.IsChild(op2));
        }

        [Fact]
        public void ActionsTakeEntityTypesThatSelectThemByResourceType()
        {
            // The Domain entity type must already be in the database; Single fails if it is
            // missing or listed twice.
            EntityType domain = pap.GetEntityTypes().Single(e => e.Name == "Domain");
            string op = pap.AddOperation(Unique("op"), "");
            string other = pap.AddOperation(Unique("op"), "");

            pap.AddActionEntityType(domain.Id, op);
            Assert.Equal(new[] { "Domain" }, pap.GetActionEntityTypes(op).Select(e => e.Name));
            // Only actions linked to Domain come back for that type. An empty type gives a list
            // that includes other, which has no entity type at all.
            List<DefinitionBase> forDomain = pap.GetPermissionsByResourceType("Domain");
            Assert.Contains(forDomain, d => d.Id == op && d is Operation);
            Assert.DoesNotContain(forDomain, d => d.Id == other);
            Assert.Contains(pap.GetPermissionsByResourceType(""), d => d.Id == other);

            pap.DeleteActionEntityType(domain.Id, op);
            Assert.Empty(pap.GetActionEntityTypes(op));
        }

        [Fact]
        public void UsersAreAssignedToRolesAndRemoved()
        {
            string role = pap.AddRole(Unique("role"), "");
            // A fresh SID makes this role's user list exactly one entry long.
            string sid = UniqueSid();

            pap.AssignUser(sid, role);
            Assert.Equal(new[] { sid }, pap.GetRoleUsers(new Guid(role)).Select(u => u.Id));
            // The user is looked up by the SID given; the other constructor arguments are left at
            // 0, an empty string and false.
            Assert.Equal(new[] { role }, pap.GetUserRoles(new User(sid, 0, "", false)).Select(r => r.Id));

            pap.DeassignUser(sid, role);
            Assert.Empty(pap.GetRoleUsers(new Guid(role)));
            Assert.Empty(pap.GetUserRoles(new User(sid, 0, "", false)));
        }

        [Fact]
        public void PermissionsAreGrantedReadAndRevoked()
        {
            string op1 = pap.AddOperation(Unique("op"), "");
            string op2 = pap.AddOperation(Unique("op"), "");
            string taskName = Unique("task");
            string task = pap.AddTask(taskName, "");
            pap.AssignOperations(L(op1, op2), task);
            string role = pap.AddRole(Unique("role"), "");
            // A two-part id, root|ext, registered with the entity type Domain so that a query with
            // |Domain matches it.
            string resource = Unique("root") + "|" + Unique("ext");
            pap.InsertResource(resource, "Domain");

            // This resource is granted without InsertResource and is found again only with an
            // empty type. It shows that revoking on one resource leaves the same action on another
            // alone.
            string other = Unique("root") + "|" + Unique("ext");
            pap.GrantPermission(resource, task, role);
            pap.GrantPermission(other, task, role);
            Assert.Equal(new[] { task }, Permissions(pap.GetPolicy(resource + "|Domain"), role));
            // Bulk results split the id into Root and Extension; Single expects one entry for the
            // one id asked.
            Role_Resource bulk = pap.GetBulkPolicies(resource + "|Domain").Single();
            Assert.Equal(resource, bulk.Root + "|" + bulk.Extension);
            Assert.Equal(new[] { task }, bulk.RoleList.Single(r => r.Id == role).Permissions);
            Assert.Contains(pap.GetConnectedRolesAndOperations(resource), ro => ro.RoleId == new Guid(role) && ro.OperationId == new Guid(task));

            // RevokePermission takes the task's name, not its id. An unknown name faults, as the
            // last test checks.
            pap.RevokePermission(resource, taskName, role);
            Assert.Empty(pap.GetPolicy(resource + "|Domain"));
            Assert.Empty(pap.GetConnectedRolesAndOperations(resource));
            // the same action on another resource keeps its grant, also when the revoke finds none
            Assert.Equal(new[] { task }, Permissions(pap.GetPolicy(other + "|"), role));
            pap.RevokePermission(resource, taskName, role);
            Assert.Equal(new[] { task }, Permissions(pap.GetPolicy(other + "|"), role));
        }

        [Fact]
        public void AOnePartResourceIdTakesTheDefaultRootAndGivesTheRoleDefinition()
        {
            string op = pap.AddOperation(Unique("op"), "");
            string task = pap.AddTask(Unique("task"), "");
            string other = pap.AddOperation(Unique("op"), "");
            string role = pap.AddRole(Unique("role"), "");
            string root = Unique("root");

            // A one-part id takes the root MinoTia, so these two grants appear under
            // MinoTia|HM3Services|. The grant under root|HM3Services stays apart from them.
            pap.GrantPermission("HM3Services", op, role);
            pap.GrantPermission("HM3Services", task, role);
            pap.GrantPermission(root + "|HM3Services", other, role);

            Assert.Equal(new[] { op, task }.OrderBy(x => x), Permissions(pap.GetPolicy("MinoTia|HM3Services|"), role));
            Assert.Equal(new[] { other }, Permissions(pap.GetPolicy(root + "|HM3Services|"), role));
            // The definition holds only the two actions granted under the default root, not other,
            // and each comes back as its own type, Operation or Task.
            List<DefinitionBase> definition = pap.GetRoleDefinition(role);
            Assert.Equal(2, definition.Count);
            Assert.IsType<Operation>(definition.Single(d => d.Id == op));
            Assert.IsType<Task>(definition.Single(d => d.Id == task));
        }

        [Fact]
        public void GetPolicyTakesRootExtensionAndTypeWhereAnEmptyTypeTakesAny()
        {
            string op = pap.AddOperation(Unique("op"), "");
            string role = pap.AddRole(Unique("role"), "");
            string resource = Unique("root") + "|" + Unique("ext");
            pap.InsertResource(resource, "Domain");
            pap.GrantPermission(resource, op, role);

            // Domain matches the registered type and an empty type matches any type. Service
            // matches nothing, and an id without a type part faults.
            Assert.Single(pap.GetPolicy(resource + "|Domain"));
            Assert.Single(pap.GetPolicy(resource + "|"));
            Assert.Empty(pap.GetPolicy(resource + "|Service"));
            Assert.ThrowsAny<FaultException>(() => pap.GetPolicy(resource));
        }

        [Fact]
        public void GetRolesDefinitionIntersectGivesWhatEveryRoleIsGranted()
        {
            string a = pap.AddOperation(Unique("op"), "");
            string b = pap.AddTask(Unique("task"), "");
            string c = pap.AddOperation(Unique("op"), "");
            string r1 = pap.AddRole(Unique("role"), "");
            string r2 = pap.AddRole(Unique("role"), "");
            string r3 = pap.AddRole(Unique("role"), "");
            // r1 holds a, b and c, r2 holds a and b, and r3 holds b and c. So r1∩r2 is {a, b}, and
            // r1∩r2∩r3 is {b}, which comes back as a Task.
            foreach (string action in new[] { a, b, c })
                pap.GrantPermission("HM3Services", action, r1);
            pap.GrantPermission("HM3Services", a, r2);
            pap.GrantPermission("HM3Services", b, r2);
            pap.GrantPermission("HM3Services", b, r3);
            pap.GrantPermission("HM3Services", c, r3);

            Assert.Equal(new[] { a, b }.OrderBy(x => x), pap.GetRolesDefinitionIntersect(r1, r2).Select(d => d.Id).OrderBy(x => x));
            DefinitionBase common = Assert.Single(pap.GetRolesDefinitionIntersect(r1, r2, r3));
            Assert.Equal(b, common.Id);
            Assert.IsType<Task>(common);
        }

        [Fact]
        public void PermissionsAreInsertedAndDeletedInBulk()
        {
            string op = pap.AddOperation(Unique("op"), "");
            string role = pap.AddRole(Unique("role"), "");
            string ext = Unique("ext");
            // Three roots share one extension, so each assertion can only pass on the root it
            // names.
            string r1 = Unique("root") + "|" + ext, r2 = Unique("root") + "|" + ext, r3 = Unique("root") + "|" + ext;

            pap.InsertPermissionForResourceAndOperation(r1 + "|Domain", role, op);
            pap.InsertPermissionsForResourcesAndOperations(L(r2, r3), L(role, role), L(op, op));
            Assert.Equal(new[] { op }, Permissions(pap.GetPolicy(r1 + "|Domain"), role));
            // Bulk ids are separated by commas and may carry a type (r1|Domain), an empty type
            // (r2|) or no type part at all (r3). Each of the three forms finds its resource, so
            // the count is 3.
            Assert.Equal(3, pap.GetBulkPolicies(r1 + "|Domain," + r2 + "|," + r3).Count);

            pap.DeletePermissionForResourceAndOperation(r1, role, op);
            Assert.Empty(pap.GetPolicy(r1 + "|"));
            pap.DeletePermissionsForResourcesAndOperations(L(r2), L(role), L(op));
            Assert.Empty(pap.GetPolicy(r2 + "|"));

            // Clearing removes every grant on r3, whatever role or action it was for.
            pap.ClearPermissionsForResource(r3);
            Assert.Empty(pap.GetPolicy(r3 + "|"));
        }

        [Fact]
        public void ParallelListsOfUnequalLengthChangeNothing()
        {
            string op = pap.AddOperation(Unique("op"), "");
            string role = pap.AddRole(Unique("role"), "");
            string r1 = Unique("root") + "|x", r2 = Unique("root") + "|x";

            // Two resources against one role fails the length check, so nothing is inserted.
            pap.InsertPermissionsForResourcesAndOperations(L(r1, r2), L(role), L(op, op));
            Assert.Empty(pap.GetBulkPolicies(r1 + "," + r2));

            pap.InsertPermissionsForResourcesAndOperations(L(r1, r2), L(role, role), L(op, op));
            // Two resources against one operation likewise deletes nothing, and both grants stay.
            pap.DeletePermissionsForResourcesAndOperations(L(r1, r2), L(role, role), L(op));
            Assert.Equal(2, pap.GetBulkPolicies(r1 + "," + r2).Count);
        }

        [Fact]
        public void NullIdsOrListsInTheThreadedCallsChangeNothingAndTheServiceGoesOn()
        {
            string op = pap.AddOperation(Unique("op"), "");
            string role = pap.AddRole(Unique("role"), "");
            string r1 = Unique("root") + "|x";

            // None of these calls with a null id or list comes back as a fault. The final insert
            // and read show that the service still works afterwards.
            pap.InsertPermissionForResourceAndOperation(null, role, op);
            pap.DeletePermissionForResourceAndOperation(r1, null, op);
            pap.InsertPermissionsForResourcesAndOperations(null, L(role), L(op));
            pap.DeletePermissionsForResourcesAndOperations(L(r1), L(role), null);
            pap.InsertPermissionsForResourcesAndOperations(L(r1), L(role), L(op));
            Assert.Equal(new[] { op }, Permissions(pap.GetPolicy(r1 + "|"), role));
        }

        [Fact]
        public void MalformedIdsAndUnknownNamesGiveWhatTheCodeSays()
        {
            string role = pap.AddRole(Unique("role"), "");

            // A malformed GUID gives false or an empty list, and unknown names give null. Revoking
            // an unknown task name or granting a malformed action id faults instead.
            Assert.False(pap.UpdateRole("not-a-guid", "x", "x"));
            Assert.False(pap.IsChild("not-a-guid"));
            Assert.Null(pap.GetRoleByName(Unique("none")));
            Assert.Null(pap.GetOperationByName(Unique("none")));
            Assert.Empty(pap.GetTaskDefinition("not-a-guid"));
            Assert.ThrowsAny<FaultException>(() => pap.RevokePermission("x|y", Unique("none"), role));
            Assert.ThrowsAny<FaultException>(() => pap.GrantPermission("x|y", "not-a-guid", role));
        }
    }
}
