/*
 * Exercises the SharePoint site-group endpoints over HTTP on one fixed site, with the server
 * header pointing at an admin address behind an MSOL: or MSOL-NOEX: prefix. Create posts a group
 * with Edit and Read levels and fails on any status but 200, while the other calls go through
 * Send, which picks the header set. Group names are fixed strings, each created by one test only.
 * Reads, deletes and member calls name the group in the path and the site in the site query value;
 * an update names both in the body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace mideDor.Tests
{
    [Collection("service")]
    public class SharePointJobsTests
    {
        private const string Site = "https://example.sharepoint.test/sites/sharepoint-jobs-tests";
        /// <summary>
        /// Query is appended to paths, and in the list test a further parameter follows with &amp;.
        /// </summary>
        private const string Query = "?site=" + Site;
        private readonly ServiceFixture service;

        public SharePointJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Only the noex form leaves out the org header; both forms point the server at the same
        /// admin address.
        /// </summary>
        private static Dictionary<string, string> Headers(bool noex)
        {
            return noex
                ? ServiceFixture.Msol("MSOL-NOEX:https://example-admin.sharepoint.test", false)
                : ServiceFixture.Msol("MSOL:https://example-admin.sharepoint.test");
        }

        private System.Tuple<HttpStatusCode, JToken> Send(string method, string path, object body = null, bool noex = false)
        {
            return service.Send(method, path, Headers(noex), body);
        }

        /// <summary>
        /// Owner goes into the body only when given, so a group without one sends no Owner field.
        /// </summary>
        private JToken Create(string name, string owner = null)
        {
            var body = new Dictionary<string, object> { { "Site", Site }, { "Name", name }, { "PermissionLevels", new[] { "Edit", "Read" } } };
            if (owner != null)
            {
                body["Owner"] = owner;
            }
            var reply = Send("POST", "SPOSiteGroup", body);
            Assert.Equal(HttpStatusCode.OK, reply.Item1);
            return reply.Item2;
        }

        private static string[] Users(JToken group)
        {
            // Users is read as a JSON array, so an empty member list must still come back as an
            // array, not null.
            return group["Users"].Select(u => (string)u).ToArray();
        }

        [Fact]
        public void CreateAppliesTheOwnerAfterCreation()
        {
            var group = Create("SpjCreated", "ann@example.test");
            Assert.Equal("SpjCreated", (string)group["Name"]);
            Assert.Equal("SpjCreated", (string)group["Identity"]);
            Assert.Equal("ann@example.test", (string)group["Owner"]);
            Assert.Equal(new[] { "Edit", "Read" }, group["PermissionLevels"].Select(p => (string)p));
            Assert.Equal(Site, (string)group["Site"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadsOneGroupInEitherMode(bool noex)
        {
            Create("SpjRead" + noex);
            // noex turns into the text False or True, so the two cases use SpjReadFalse and
            // SpjReadTrue; the group is always created with the MSOL: headers and then read in the
            // mode under test.
            var reply = Send("GET", "SPOSiteGroup/SpjRead" + noex + Query, null, noex);
            Assert.Equal(HttpStatusCode.OK, reply.Item1);
            Assert.Equal("SpjRead" + noex, (string)reply.Item2["Name"]);
        }

        [Fact]
        public void ListsTheGroupsOfTheSiteUpToTheLimit()
        {
            Create("SpjListed1");
            Create("SpjListed2");
            var all = Send("GET", "SPOSiteGroup" + Query + "&maxResults=100").Item2;
            Assert.Contains(all, g => (string)g["Name"] == "SpjListed1" && (string)g["Site"] == Site);
            // maxResults=1 must cut the list to one group, although at least two exist on the
            // site.
            Assert.Single(Send("GET", "SPOSiteGroup" + Query + "&maxResults=1").Item2);
        }

        [Fact]
        public void UpdateRenamesTheGroup()
        {
            Create("SpjOldName");
            var reply = Send("PUT", "SPOSiteGroup", new { Site, Identity = "SpjOldName", Name = "SpjNewName" });
            Assert.Equal(HttpStatusCode.OK, reply.Item1);
            Assert.Equal("SpjNewName", (string)reply.Item2["Name"]);
            // After the rename, the old name no longer resolves.
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "SPOSiteGroup/SpjOldName" + Query).Item1);
        }

        [Fact]
        public void DeleteRemovesTheGroup()
        {
            Create("SpjDeleted");
            var reply = Send("DELETE", "SPOSiteGroup/SpjDeleted" + Query);
            Assert.Equal(HttpStatusCode.OK, reply.Item1);
            Assert.True((bool)reply.Item2);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "SPOSiteGroup/SpjDeleted" + Query).Item1);
        }

        [Fact]
        public void AddsAndRemovesAMember()
        {
            Create("SpjMembers");
            // An empty object is sent as the PUT body, and the member is named in the path.
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "SPOSiteGroup/SpjMembers/members/bob@example.test" + Query, new { }).Item1);
            Assert.Equal(new[] { "bob@example.test" }, Users(Send("GET", "SPOSiteGroup/SpjMembers" + Query).Item2));
            Assert.Equal(HttpStatusCode.OK, Send("DELETE", "SPOSiteGroup/SpjMembers/members/bob@example.test" + Query).Item1);
            Assert.Empty(Users(Send("GET", "SPOSiteGroup/SpjMembers" + Query).Item2));
        }

        [Fact]
        public void RemovesAUserFromEveryGroupOfTheSite()
        {
            Create("SpjSiteA");
            Create("SpjSiteB");
            Send("PUT", "SPOSiteGroup/SpjSiteA/members/carl@example.test" + Query, new { });
            Send("PUT", "SPOSiteGroup/SpjSiteB/members/carl@example.test" + Query, new { });
            // The group name * removes the user from every group of the site in one call.
            Assert.Equal(HttpStatusCode.OK, Send("DELETE", "SPOSiteGroup/*/members/carl@example.test" + Query).Item1);
            Assert.Empty(Users(Send("GET", "SPOSiteGroup/SpjSiteA" + Query).Item2));
            Assert.Empty(Users(Send("GET", "SPOSiteGroup/SpjSiteB" + Query).Item2));
        }

        [Theory]
        [InlineData("GET", "SPOSiteGroup/SpjNobody")]
        [InlineData("PUT", "SPOSiteGroup")]
        [InlineData("DELETE", "SPOSiteGroup/SpjNobody")]
        [InlineData("PUT", "SPOSiteGroup/SpjNobody/members/bob@example.test")]
        [InlineData("DELETE", "SPOSiteGroup/SpjNobody/members/bob@example.test")]
        public void UnknownGroupAnswers404(string method, string path)
        {
            // Only PUT sends a body, naming as Identity SpjNobody, which is never created; the
            // other methods name it in the path.
            var reply = Send(method, path + Query, method == "PUT" ? new { Site, Identity = "SpjNobody", Name = "SpjOther" } : null);
            Assert.Equal(HttpStatusCode.NotFound, reply.Item1);
            // The 404 body carries a message containing the words cannot be found.
            Assert.Contains("cannot be found", (string)reply.Item2["message"]);
        }
    }
}
