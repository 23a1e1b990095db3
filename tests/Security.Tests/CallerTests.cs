using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MinoTia.Security.Authorization.PolicyAdministrationPoint;
using Xunit;

namespace MinoTia.Security.Authorization.Tests
{
    /// <summary>
    /// The caller's own view, from the claims of the sign-in stand-in. The default host's
    /// caller is the local user alice, in the domain contoso.test, a super user.
    /// </summary>
    [Collection("host")]
    public class CallerTests
    {
        /// <summary>
        /// The SID that the service stores for the default caller when it assigns that caller to a
        /// role; checked against the role's users after SetCurrentDomain.
        /// </summary>
        private const string AliceSid = "S-1-5-21-3623811015-3361044348-30300820-1001";
        /// <summary>
        /// A group SID. The group test expects what is granted to this SID to show up in the
        /// default caller's domains and roles, so the caller's claims must carry it as a group.
        /// </summary>
        private const string PapUsersSid = "S-1-5-21-3623811015-3361044348-30300820-1010";
        private readonly IAdministrativeFunctions pap;

        public CallerTests(HostFixture fixture)
        {
            pap = fixture.Host.Pap;
        }

        /// <summary>
        /// Builds the policy id domain|domain|, which is root, extension and an empty type that
        /// matches any type. It then checks that the role with roleId lists permId among its
        /// permissions.
        /// </summary>
        private static bool Holds(IAdministrativeFunctions pap, string domain, string roleId, string permId)
        {
            return pap.GetPolicy(domain + "|" + domain + "|").Any(r => r.Id == roleId && r.Permissions.Contains(permId));
        }

        [Fact]
        public void ClaimsGiveTheConfiguredDomainAndSuperUser()
        {
            Assert.Equal("contoso.test", pap.GetCurrentDomain());
            Assert.True(pap.GetCallerIsSuperUser());
        }

        [Fact]
        public void SetCurrentDomainCreatesTheCallersRoleThenMovesItsPermission()
        {
            // For the local user alice the role is named MACHINE\alice. A role left over from an
            // earlier run is deleted so that the first SetCurrentDomain has to create it.
            string roleName = Environment.MachineName + "\\alice";
            Role old = pap.GetRoleByName(roleName);
            if (old != null)
                pap.DeleteRole(old.Id);
            // The operation that SetCurrentDomain grants to the caller's role on the chosen
            // domain, as the Holds check below shows.
            string permId = pap.GetOperationByName("HM, CurrentDomain").Id;
            string domain = "d" + Guid.NewGuid().ToString("N");

            // no role of the caller's: SetCurrentDomain creates it and assigns the caller to it
            pap.SetCurrentDomain(domain);
            Role role = pap.GetRoleByName(roleName);
            Assert.Equal("Built-in", role.Description);
            Assert.Contains(pap.GetRoleUsers(new Guid(role.Id)), u => u.Id == AliceSid);
            Assert.True(Holds(pap, domain, role.Id, permId));
            Assert.Contains(roleName, pap.GetAllUserRoles());
            Assert.Contains(domain, pap.GetAvailableDomains());
            Assert.Contains(domain, pap.GetAvailableDomainsForUser(AliceSid));

            // the role exists now: the permission moves from the claim's domain to the new one
            pap.InsertPermissionForResourceAndOperation("contoso.test|contoso.test", role.Id, permId);
            string next = "d" + Guid.NewGuid().ToString("N");
            pap.SetCurrentDomain(next);
            Assert.Equal(role.Id, pap.GetRoleByName(roleName).Id);
            Assert.False(Holds(pap, "contoso.test", role.Id, permId));
            Assert.True(Holds(pap, next, role.Id, permId));
        }

        [Fact]
        public void DomainsAndRolesComeFromTheCallersGroupsToo()
        {
            // A GUID in the name keeps repeated runs from finding an older role of the same name.
            string roleId = pap.AddRole("pap users " + Guid.NewGuid(), "group role");
            pap.AssignUser(PapUsersSid, roleId);
            string domain = "g" + Guid.NewGuid().ToString("N");
            string permId = pap.GetOperationByName("HM, CurrentDomain").Id;
            pap.InsertPermissionForResourceAndOperation(domain + "|" + domain, roleId, permId);

            Assert.Contains(pap.GetRoles(false).First(r => r.Id == roleId).Name, pap.GetAllUserRoles());
            Assert.Contains(domain, pap.GetAvailableDomains());
            // The domain reaches the caller only through the group: looked up by alice's own SID
            // it is absent, by the group SID it is present, and an empty SID gives no domains at
            // all.
            Assert.DoesNotContain(domain, pap.GetAvailableDomainsForUser(AliceSid));
            Assert.Contains(domain, pap.GetAvailableDomainsForUser(PapUsersSid));
            Assert.Empty(pap.GetAvailableDomainsForUser(""));
        }

        [Fact]
        public void DomainQualifiedCallerKeepsItsDomainAndNoUserNameGivesNothing()
        {
            // Starts a separate host whose settings replace the sign-in claims. The host is
            // disposed at the end of the using block, so the shared fixture host keeps alice.
            Dictionary<string, string> bob = new Dictionary<string, string> { { "SignIn.UserName", "CONTOSO\\Bob" }, { "SignIn.SuperUser", "false" } };
            using (HostProcess host = HostProcess.Start(bob))
            {
                Assert.False(host.Pap.GetCallerIsSuperUser());
                host.Pap.SetCurrentDomain("contoso.test");
                // A domain-qualified caller's role is found under contoso\bob, the domain and user
                // name, rather than under the machine name as for alice.
                Assert.NotNull(host.Pap.GetRoleByName("contoso\\bob"));
            }
            // With an empty user name the host answers with no domains and no roles, and
            // SetCurrentDomain comes back to the client as a fault.
            using (HostProcess host = HostProcess.Start(new Dictionary<string, string> { { "SignIn.UserName", "" } }))
            {
                Assert.Empty(host.Pap.GetAvailableDomains());
                Assert.Empty(host.Pap.GetAllUserRoles());
                Assert.ThrowsAny<FaultException>(() => host.Pap.SetCurrentDomain("contoso.test"));
            }
        }
    }
}
