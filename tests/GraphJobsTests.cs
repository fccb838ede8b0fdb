/*
 * Drives the user, group and directory-role endpoints of the service over HTTP through the shared
 * ServiceFixture, with two header sets: Msol, whose server is MSOL: and which carries an org
 * header, and NoEx, whose server is MSOL-NOEX: and which has no org header. Each test makes its
 * own user or group from the per-instance name, reads it back by id, by escaped display name or by
 * a JSON filter, and checks what PUT and DELETE change. Ok fails the test on any status but 200
 * and hands back the parsed body, while Status keeps only the code for the 404 and 500 cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace mideDor.Tests
{
    /// <summary>The Microsoft Graph jobs through the HTTP surface, in both Graph modes.</summary>
    [Collection("service")]
    public class GraphJobsTests
    {
        /// <summary>
        /// Pack is the value Licenses must show once ENTERPRISEPACK is added; Ems is sent as the
        /// SkuId of a licence option and expected back in Licenses after EMS is added.
        /// </summary>
        private const string Pack = "6fd2c87f-b296-42f0-b197-1e91e994b900", Ems = "efccb6f7-5641-4e0e-bd10-b4976e1bf68e";
        private static readonly Dictionary<string, string> Msol = ServiceFixture.Msol("MSOL:"), NoEx = ServiceFixture.Msol("MSOL-NOEX:", false);
        private readonly ServiceFixture service;
        // xunit makes a new instance for each test, so each test has names of its own.
        private readonly string name = "Gj" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public GraphJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// The status and the body go into the assertion message, so a failed call shows what the
        /// service answered.
        /// </summary>
        private JToken Ok(string method, string path, Dictionary<string, string> headers, object body = null)
        {
            var reply = service.Send(method, path, headers, body);
            Assert.True(reply.Item1 == HttpStatusCode.OK, reply.Item1 + " " + reply.Item2);
            return reply.Item2;
        }

        private HttpStatusCode Status(string method, string path, Dictionary<string, string> headers)
        {
            return service.Send(method, path, headers).Item1;
        }

        /// <summary>
        /// The display name, name plus " Ann", is what the by-name reads and the member paths below
        /// look up.
        /// </summary>
        private JToken NewUser(Dictionary<string, string> headers, params string[] licences)
        {
            return Ok("POST", "MgUser", headers, new { DisplayName = name + " Ann", UserPrincipalName = name + "@example.test", Password = "P@ss1", FirstName = "Ann", LastName = "Lee", AddLicenses = licences });
        }

        private JToken NewGroup()
        {
            return Ok("POST", "MgGroup", NoEx, new { DisplayName = name + " Team" });
        }

        /// <summary>
        /// A field with several values comes back as a JSON array and one with a single value as a
        /// plain string, so both shapes become a sequence; a null or absent field yields one null
        /// entry.
        /// </summary>
        private static IEnumerable<string> Members(JToken owner)
        {
            return owner["Members"] is JArray list ? list.Values<string>() : new[] { (string)owner["Members"] };
        }

        [Fact]
        public void CreateMgUserAnswersTheUserWithItsLicence()
        {
            var user = NewUser(Msol, "ENTERPRISEPACK");
            Assert.True(Guid.TryParse((string)user["Id"], out _));
            Assert.Equal("Ann", (string)user["GivenName"]);
            Assert.Equal("Lee", (string)user["Surname"]);
            // MailNickname must equal the part of the UserPrincipalName before the @, which is
            // name itself, not a form of the display name.
            Assert.Equal(name, (string)user["MailNickname"]);
            Assert.True((bool)user["AccountEnabled"]);
            // With one licence, Licenses is a single string, not an array.
            Assert.Equal(Pack, (string)user["Licenses"]);
        }

        [Fact]
        public void GetMgUserByIdAndByName()
        {
            string id = (string)NewUser(Msol)["Id"];
            Assert.Equal(id, (string)Ok("GET", "MgUser/" + id, Msol)["Id"]);
            Assert.Equal(id, (string)Ok("GET", "MgUser/" + Uri.EscapeDataString(name + " Ann"), Msol)["Id"]);
        }

        [Fact]
        public void ListMgUsersTakesAGraphFilter()
        {
            string id = (string)NewUser(Msol)["Id"];
            // The filter query value is itself a JSON object whose Filter member holds the Graph
            // expression, and the whole object is escaped.
            string filter = Uri.EscapeDataString("{\"Filter\":\"startswith(DisplayName,'" + name + "')\"}");
            Assert.Equal(id, (string)Ok("GET", "MgUser?maxResults=5&filter=" + filter, Msol).Single()["Id"]);
        }

        [Fact]
        public void UpdateMgUserSetsTheOfficeAndRemovesTheLicence()
        {
            string id = (string)NewUser(Msol, "ENTERPRISEPACK")["Id"];
            var user = Ok("PUT", "MgUser", Msol, new { Id = id, Office = "B2", RemoveLicenses = new[] { "ENTERPRISEPACK" } });
            Assert.Equal("B2", (string)user["OfficeLocation"]);
            // Removing the only licence leaves Licenses null.
            Assert.Null(user["Licenses"]);
        }

        [Fact]
        public void UpdateMgUserSwapsLicencesWithADisabledPlan()
        {
            string id = (string)NewUser(Msol, "ENTERPRISEPACK")["Id"];
            var user = Ok("PUT", "MgUser", Msol, new
            {
                Id = id, AddLicenses = new[] { "EMS" }, RemoveLicenses = new[] { "ENTERPRISEPACK" },
                LicenseOptions = new { SkuId = Ems, DisabledPlans = new[] { "INTUNE_A" } },
            });
            Assert.Equal(Ems, (string)user["Licenses"]);
            // The plan sent by the name INTUNE_A comes back in AssignedLicenses as this id, while
            // LicenseOptions still shows the name.
            Assert.Equal("c1ec4a95-1f05-45b3-a911-aa3fa01094f5", (string)user["AssignedLicenses"].Single()["DisabledPlans"].Single());
            Assert.Equal("INTUNE_A", (string)user["LicenseOptions"]["DisabledPlans"]);
            // The same option, given by part number.
            user = Ok("PUT", "MgUser", Msol, new { Id = id, AddLicenses = new[] { "EMS" }, LicenseOptions = new { SkuPartNumber = "EMS", DisabledPlans = new[] { "AAD_PREMIUM" } } });
            // A single string is expected, so the later DisabledPlans replaces the earlier one in
            // LicenseOptions instead of adding to it.
            Assert.Equal("AAD_PREMIUM", (string)user["LicenseOptions"]["DisabledPlans"]);
        }

        [Fact]
        public void DeletedMgUserIsGoneAndTheRecycleBinEmpties()
        {
            string id = (string)NewUser(Msol)["Id"];
            Assert.True((bool)Ok("DELETE", "MgUser/" + id, Msol));
            Assert.Equal(HttpStatusCode.NotFound, Status("GET", "MgUser/" + id, Msol));
            Assert.True((bool)Ok("DELETE", "UserRecycleBin", Msol));
        }

        [Fact]
        public void CreateMgGroupMakesASecurityGroup()
        {
            var group = NewGroup();
            // The nickname drops the space of the display name: for name Gj1a2b3c4d, the display
            // name Gj1a2b3c4d Team gives Gj1a2b3c4dTeam.
            Assert.Equal(name + "Team", (string)group["MailNickname"]);
            Assert.True((bool)group["SecurityEnabled"]);
            Assert.False((bool)group["MailEnabled"]);
        }

        [Fact]
        public void GetMgGroupByNameAndList()
        {
            string id = (string)NewGroup()["Id"];
            Assert.Equal(id, (string)Ok("GET", "MgGroup/" + Uri.EscapeDataString(name + " Team"), NoEx)["Id"]);
            string filter = Uri.EscapeDataString("{\"Filter\":\"DisplayName eq '" + name + " Team'\"}");
            Assert.Equal(id, (string)Ok("GET", "MgGroup?filter=" + filter, NoEx).Single()["Id"]);
        }

        [Fact]
        public void UpdateMgGroupChangesTheDescription()
        {
            Assert.Equal("x", (string)Ok("PUT", "MgGroup", NoEx, new { Id = (string)NewGroup()["Id"], Description = "x" })["Description"]);
        }

        [Fact]
        public void DeletedMgGroupIsGone()
        {
            string id = (string)NewGroup()["Id"];
            Assert.True((bool)Ok("DELETE", "MgGroup/" + id, NoEx));
            Assert.Equal(HttpStatusCode.NotFound, Status("GET", "MgGroup/" + id, NoEx));
        }

        [Fact]
        public void MgGroupMemberIsAddedOnceAndRemovedByName()
        {
            NewUser(NoEx);
            // The member is named by the escaped display name of the user made just before, not by
            // its id.
            string group = "MgGroup/" + (string)NewGroup()["Id"], member = group + "/members/" + Uri.EscapeDataString(name + " Ann");
            Assert.True((bool)Ok("PUT", member, NoEx));
            Assert.Equal(new[] { name + " Ann" }, Members(Ok("GET", group, NoEx)));
            // Adding the same member a second time is an error and is answered as 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Status("PUT", member, NoEx));
            Assert.True((bool)Ok("DELETE", member, NoEx));
            // Once the last member is removed, Members is JSON null, not an empty array.
            Assert.Equal(JTokenType.Null, Ok("GET", group, NoEx)["Members"].Type);
            // Removing a member that is no longer there answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Status("DELETE", member, NoEx));
        }

        [Fact]
        public void ListMgDirectoryRolesOfTheTenant()
        {
            var roles = Ok("GET", "MgDirectoryRole", Msol).Select(role => (string)role["DisplayName"]);
            // The roles are compared as a whole and in this order, so an added or reordered role
            // fails the test.
            Assert.Equal(new[] { "Global Administrator", "Helpdesk Administrator", "User Administrator" }, roles);
        }

        [Fact]
        public void MgDirectoryRoleReadByNameShowsMembersAddedAndRemovedByName()
        {
            NewUser(Msol);
            string role = "MgDirectoryRole/" + Uri.EscapeDataString("User Administrator"), member = role + "/members/" + Uri.EscapeDataString(name + " Ann");
            Assert.True((bool)Ok("PUT", member, Msol));
            // Contains is used instead of equality because the role belongs to the tenant and is
            // not made by this test.
            Assert.Contains(name + " Ann", Members(Ok("GET", role, Msol)));
            Assert.True((bool)Ok("DELETE", member, Msol));
            Assert.DoesNotContain(name + " Ann", Members(Ok("GET", role, Msol)));
        }

        [Theory]
        [InlineData("MgUser")]
        [InlineData("MgGroup")]
        [InlineData("MgDirectoryRole")]
        public void UnknownIdAnswers404(string resource)
        {
            // A newly made Guid stands for an id that was never created, and each of the three
            // resources must answer 404 for it.
            Assert.Equal(HttpStatusCode.NotFound, Status("GET", resource + "/" + Guid.NewGuid(), Msol));
        }

        [Fact]
        public void UnknownNameWithoutExchangeAnswers404()
        {
            // With NoEx, a lookup by the bare name, which is no user's display name, answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Status("GET", "MgUser/" + name, NoEx));
        }
    }
}
