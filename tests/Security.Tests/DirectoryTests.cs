/*
 * Tests the PAP's directory operations through the channel of the shared "host" collection host:
 * listing domains, looking up accounts by name and by SID, searching by domain and text, expanding
 * group members, and changing passwords with their typed faults. Every test here runs against one
 * process and its directory data. The password-change test sets each password back after changing
 * it, so the data is the same on the next run. Names sorts its results so that assertions can
 * compare fixed arrays in any order the service returns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MinoTia.Security.Authorization.FaultContracts;
using MinoTia.Security.Authorization.PolicyAdministrationPoint;
using Xunit;

namespace MinoTia.Security.Authorization.Tests
{
    /// <summary>
    /// Directory lookups and password changes on the directory stand-in's data
    /// (stubs/DirectoryServices/DirectoryData.xml).
    /// </summary>
    [Collection("host")]
    public class DirectoryTests
    {
        /// <summary>
        /// The HostProcess owns this channel and the fixture disposes it, not this class.
        /// </summary>
        private readonly IAdministrativeFunctions pap;
        /// <summary>
        /// Local accounts are addressed by this machine's name and reported under it, as the local
        /// tests assert.
        /// </summary>
        private readonly string machine = Environment.MachineName;

        public DirectoryTests(HostFixture fixture)
        {
            pap = fixture.Host.Pap;
        }

        private static string[] Names(IEnumerable<UserGroup> accounts)
        {
            // Sorts ordinally rather than by culture, so the expected arrays below hold one fixed
            // order on every machine.
            return accounts.Select(a => a.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void DirectoryLookupsAnswerFromTheForest()
        {
            // Refreshes the PAP's cache before reading, so the domain list and lookups below come
            // from current directory data.
            pap.RefreshCache();
            Assert.Equal(new[] { "contoso.test", "emea.contoso.test" }, pap.GetDomains());

            // A NETBIOS-style prefix resolves to an account whose Domain is the DNS name, so the
            // prefix and the returned domain differ.
            UserGroup carol = pap.GetUserByUserName("CONTOSO\\carol");
            Assert.Equal(new[] { "carol", "Carol Chen", "contoso.test" }, new[] { carol.Name, carol.FullName, carol.Domain });
            Assert.False(carol.IsGroup);
            // The ID from the name lookup is fed back as the SID, and the reverse lookup must give
            // the same three fields.
            UserGroup bySid = pap.GetUserBySid(carol.ID);
            Assert.Equal(new[] { "carol", "Carol Chen", "contoso.test" }, new[] { bySid.Name, bySid.FullName, bySid.Domain });

            // An unqualified name also resolves, and here it resolves to a group.
            UserGroup eng = pap.GetUserByUserName("eng");
            Assert.True(eng.IsGroup);
            Assert.Equal(eng.ID, pap.GetUserGroupId("CONTOSO\\eng"));
            // An unknown account yields an empty string rather than null or a fault.
            Assert.Equal("", pap.GetUserGroupId("CONTOSO\\nobody"));
        }

        [Fact]
        public void LocalAccountsComeFromTheMachineAndDomainAccountsFromTheirDomain()
        {
            UserGroup alice = pap.GetUserByUserName(machine + "\\alice");
            Assert.Equal(machine, alice.Domain);
            Assert.Equal("alice", pap.GetUserBySid(alice.ID).Name);

            // The word "local" selects the machine's users and groups together and leaves out
            // domain-only accounts.
            List<UserGroup> local = pap.SearchUsers("local", "");
            Assert.Contains(local, a => a.Name == "alice" && !a.IsGroup && a.Domain == machine);
            Assert.Contains(local, a => a.Name == "pap-users" && a.IsGroup);
            Assert.DoesNotContain(local, a => a.Name == "bob");

            // Searching a child domain returns only that domain's accounts, none from its parent.
            List<UserGroup> emea = pap.SearchUsers("emea.contoso.test", "");
            Assert.Equal(new[] { "frank", "sales" }, Names(emea));
            Assert.All(emea, a => Assert.Equal("emea.contoso.test", a.Domain));
        }

        [Fact]
        public void DomainSearchMatchesThePrefixLocalSearchAnyPart()
        {
            // Domain searches match only the start of a name, so a middle fragment finds nothing,
            // while a machine search matches a fragment anywhere in the name.
            Assert.Equal(new[] { "carol" }, Names(pap.SearchUsers("contoso.test", "car")));
            Assert.Empty(pap.SearchUsers("contoso.test", "aro"));
            Assert.Equal(new[] { "alice" }, Names(pap.SearchUsers(machine, "lic")));
        }

        [Fact]
        public void FilterCharactersInTheSearchTextAreLiteral()
        {
            // Parentheses and asterisks are matched as text, not as filter syntax: a trailing "("
            // finds the account named with it, "*" alone finds nothing, and a wildcard name
            // resolves to no account.
            Assert.Equal(new[] { "temp(1)" }, Names(pap.SearchUsers("contoso.test", "temp(")));
            Assert.Empty(pap.SearchUsers("contoso.test", "*"));
            Assert.Null(pap.GetUserByUserName("b*"));
        }

        [Fact]
        public void GroupMembersIncludeNestedGroupsOnceEach()
        {
            // eng's display name "Engineering" differs from its account name; pap-admins holds
            // pap-users, eng holds eng-leads, and bob is in both trees.
            List<UserGroup> groups = new List<UserGroup> { pap.GetUserByUserName(machine + "\\pap-admins"), pap.GetUserByUserName("CONTOSO\\eng") };
            // The result is flat and has no duplicates: members of nested groups are included, a
            // user reachable through both groups appears once, and no group is listed itself.
            List<UserGroup> users = pap.GetUsersForGroups(groups);
            Assert.Equal(new[] { "alice", "bob", "carol", "dave", "erin", "frank" }, Names(users));
            // The user found in both trees keeps its machine domain, and child-domain members keep
            // their own domain.
            Assert.Equal(machine, users.Single(u => u.Name == "bob").Domain);
            Assert.Equal("contoso.test", users.Single(u => u.Name == "frank").Domain);
        }

        [Theory]
        [InlineData("", "dave", "Harbor#2024")]
        [InlineData("CONTOSO", "erin", "River#2024")]
        public void ChangeUserPasswordChangesALocalOrDomainAccount(string domain, string user, string password)
        {
            // Changes the password, shows that the old one is now refused, then sets it back so
            // the test can run again; an empty domain targets a local account.
            pap.ChangeUserPassword(domain, user, password, "Changed#2025");
            Assert.Throws<FaultException<IncorrectPasswordException>>(() => pap.ChangeUserPassword(domain, user, password, "Other#2025"));
            pap.ChangeUserPassword(domain, user, "Changed#2025", password);
        }

        [Theory]
        [InlineData("CONTOSO", "carol", "wrong", typeof(IncorrectPasswordException))]
        [InlineData("CONTOSO", "carol", "Songs#2024", typeof(PasswordPolicyException))]
        [InlineData("CONTOSO", "nobody", "Songs#2024", typeof(GroupNameNotFoundException))]
        [InlineData("NOWHERE", "carol", "Songs#2024", typeof(NetworkPathNotFoundException))]
        [InlineData("", "kiosk", "Screen#2024", typeof(UserCannotChangePasswordException))]
        [InlineData("CONTOSO", "", "Songs#2024", typeof(UnknownErrorException))]
        public void ChangeUserPasswordFailsWithItsTypedFault(string domain, string user, string oldPassword, Type fault)
        {
            // Only the policy case sends a new password that breaks the rule (too short).
            string newPassword = fault == typeof(PasswordPolicyException) ? "Sh#1" : "Valid#2025";
            // Record.Exception captures the exception instead of rethrowing it, so its exact type
            // can be checked; an empty user name maps to the catch-all unknown fault and an
            // unknown domain to the network-path fault.
            Exception e = Record.Exception(() => pap.ChangeUserPassword(domain, user, oldPassword, newPassword));
            // The generic type is closed at runtime because the detail type comes from the inline
            // data, and IsType requires that exact type, not a subclass.
            Assert.IsType(typeof(FaultException<>).MakeGenericType(fault), e);
        }
    }
}
