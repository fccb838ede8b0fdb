/*
 * Exercises the service's recipient and move-request routes over HTTP through the ServiceFixture
 * of the "service" xUnit collection, mostly with its on-premises headers. Each test first creates
 * what it needs under a name prefix of its own, such as xjget or xjmove, because creating a name
 * that already exists fails, as DuplicateNameFails shows. Ok asserts a 200 and returns the JSON
 * body, while Send returns status and body unchecked. The last tests switch headers to reach other
 * session kinds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace mideDor.Tests
{
    /// <summary>The Exchange recipient jobs through the HTTP surface, against the Exchange stand-in.</summary>
    [Collection("service")]
    public class ExchangeJobsTests
    {
        private readonly ServiceFixture service;

        /// <summary>
        /// xUnit passes in the collection's one ServiceFixture, so every test class in the
        /// "service" collection talks to the same running service.
        /// </summary>
        public ExchangeJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Fails with the status and body as the message unless the status is 200, so a failing
        /// test shows the service's error text; without headers it sends ServiceFixture.OnPremises.
        /// </summary>
        private JToken Ok(string method, string path, object body = null, Dictionary<string, string> headers = null)
        {
            var reply = service.Send(method, path, headers ?? ServiceFixture.OnPremises, body);
            Assert.True(reply.Item1 == HttpStatusCode.OK, reply.Item1 + " " + reply.Item2);
            return reply.Item2;
        }

        /// <summary>
        /// Asserts nothing, for tests that expect an error status.
        /// </summary>
        private System.Tuple<HttpStatusCode, JToken> Send(string method, string path, object body = null)
        {
            return service.Send(method, path, ServiceFixture.OnPremises, body);
        }

        private static Dictionary<string, object> NewRecipient(string kind, string name)
        {
            var body = new Dictionary<string, object> { { "Name", name }, { "DisplayName", name + " shown" } };
            if (kind == "Mailbox")
            {
                body["UserPrincipalName"] = name + "@example.test";
                body["Password"] = "P@ss1";
            }
            if (kind == "MailUser" || kind == "MailContact")
            {
                body["ExternalEmailAddress"] = name + "@ext.test";
            }
            // Groups get Type Security where every other kind gets Title Engineer;
            // CreateAnswersTheNewRecipient reads that field back.
            body[kind == "DistributionGroup" ? "Type" : "Title"] = kind == "DistributionGroup" ? "Security" : "Engineer";
            return body;
        }

        private JToken Create(string kind, string name)
        {
            return Ok("POST", kind, NewRecipient(kind, name));
        }

        /// <summary>
        /// Members may be missing, a single string or an array, and each case becomes a string
        /// array, so a one-member group compares equal to new[] { "xjmem1" }.
        /// </summary>
        private static string[] Members(JToken group)
        {
            JToken members = group["Members"];
            return members == null ? new string[0] : members.Type == JTokenType.Array ? members.Values<string>().ToArray() : new[] { (string)members };
        }

        /// <summary>
        /// Besides echoing Name as Identity and DisplayName, the answer carries the type the kind
        /// maps to: a Mailbox becomes UserMailbox, and a Security DistributionGroup becomes
        /// MailUniversalSecurityGroup.
        /// </summary>
        [Theory]
        [InlineData("Mailbox", "UserMailbox", "Title", "Engineer")]
        [InlineData("MailUser", "MailUser", "Title", "Engineer")]
        [InlineData("MailContact", "MailContact", "Title", "Engineer")]
        [InlineData("DistributionGroup", "MailUniversalSecurityGroup", "Type", "Security")]
        public void CreateAnswersTheNewRecipient(string kind, string recipientType, string field, string value)
        {
            JToken created = Create(kind, "xjnew" + kind);
            Assert.Equal("xjnew" + kind, (string)created["Identity"]);
            Assert.Equal(recipientType, (string)created["RecipientType"]);
            Assert.Equal("xjnew" + kind + " shown", (string)created["DisplayName"]);
            Assert.Equal(value, (string)created[field]);
        }

        [Theory]
        [InlineData("Mailbox")]
        [InlineData("MailUser")]
        [InlineData("MailContact")]
        [InlineData("DistributionGroup")]
        public void GetAnswersOne(string kind)
        {
            Create(kind, "xjget" + kind);
            Assert.Equal("xjget" + kind + " shown", (string)Ok("GET", kind + "/xjget" + kind)["DisplayName"]);
        }

        [Theory]
        [InlineData("Mailbox")]
        [InlineData("MailUser")]
        [InlineData("MailContact")]
        [InlineData("DistributionGroup")]
        public void ListAnswersWhatTheFilterTakesUpToMaxResults(string kind)
        {
            Create(kind, "xjlist" + kind + "a");
            Create(kind, "xjlist" + kind + "b");
            // For Mailbox the filter reads Name -like 'xjlistMailbox*' -and DisplayName -ne
            // 'xjlistMailboxa shown', which matches b but not a; it is URL-encoded because it
            // holds spaces and quotes.
            JToken list = Ok("GET", kind + "?filter=" + WebUtility.UrlEncode("Name -like 'xjlist" + kind + "*' -and DisplayName -ne 'xjlist" + kind + "a shown'"));
            Assert.Equal(new[] { "xjlist" + kind + "b" }, list.Select(r => (string)r["Name"]));
            // Both a and b match this filter, so getting exactly one answer shows that
            // maxResults=1 caps the list.
            Assert.Single(Ok("GET", kind + "?maxResults=1&filter=" + WebUtility.UrlEncode("Name -like 'xjlist" + kind + "*'")));
        }

        [Theory]
        [InlineData("Mailbox", "Department")]
        [InlineData("MailUser", "Department")]
        [InlineData("MailContact", "Department")]
        [InlineData("DistributionGroup", "Notes")]
        public void UpdateAnswersTheChangedRecipient(string kind, string secondaryField)
        {
            Create(kind, "xjput" + kind);
            // Updates go to the kind route with the Identity in the body, not in the path; groups
            // are checked on Notes and the other kinds on Department.
            JToken updated = Ok("PUT", kind, new Dictionary<string, object> { { "Identity", "xjput" + kind }, { "DisplayName", "Changed" }, { secondaryField, "Sales" } });
            Assert.Equal("Changed", (string)updated["DisplayName"]);
            Assert.Equal("Sales", (string)updated[secondaryField]);
        }

        [Theory]
        [InlineData("Mailbox")]
        [InlineData("MailUser")]
        [InlineData("MailContact")]
        [InlineData("DistributionGroup")]
        public void DeleteRemovesTheRecipient(string kind)
        {
            Create(kind, "xjdel" + kind);
            Assert.True((bool)Ok("DELETE", kind + "/xjdel" + kind));
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", kind + "/xjdel" + kind).Item1);
        }

        [Theory]
        [InlineData("Mailbox")]
        [InlineData("MailUser")]
        [InlineData("MailContact")]
        [InlineData("DistributionGroup")]
        public void DisableLeavesAnObjectThatCreateEnablesAgain(string kind)
        {
            // Disable answers true and hides the recipient from GET, yet creating the same name
            // again returns the same Guid, so disable keeps the object and create enables it
            // again.
            string guid = (string)Create(kind, "xjoff" + kind)["Guid"];
            Assert.True((bool)Ok("POST", kind + "/xjoff" + kind + "/disable", new { }));
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", kind + "/xjoff" + kind).Item1);
            Assert.Equal(guid, (string)Create(kind, "xjoff" + kind)["Guid"]);
        }

        [Fact]
        public void GroupMembersAreAddedAndRemoved()
        {
            Create("Mailbox", "xjmem1");
            Create("MailContact", "xjmem2");
            // Members given at creation are stored; xjmem2, a MailContact, is added later through
            // the members route, so both a Mailbox and a contact can join.
            Ok("POST", "DistributionGroup", new { Name = "xjmembers", Members = new[] { "xjmem1" } });
            Assert.Equal(new[] { "xjmem1" }, Members(Ok("GET", "DistributionGroup/xjmembers")));
            Assert.True((bool)Ok("PUT", "DistributionGroup/xjmembers/members/xjmem2"));
            Assert.Equal(new[] { "xjmem1", "xjmem2" }, Members(Ok("GET", "DistributionGroup/xjmembers")).OrderBy(m => m));
            Assert.True((bool)Ok("DELETE", "DistributionGroup/xjmembers/members/xjmem2"));
            Assert.Equal(new[] { "xjmem1" }, Members(Ok("GET", "DistributionGroup/xjmembers")));
        }

        [Fact]
        public void MoveRequestIsCreated()
        {
            Create("Mailbox", "xjmove1");
            // A move takes the mailbox as its Identity and echoes the TargetDatabase it was given.
            JToken move = Ok("POST", "MoveRequest", new { Identity = "xjmove1", TargetDatabase = "DB2" });
            Assert.Equal("xjmove1", (string)move["Identity"]);
            Assert.Equal("DB2", (string)move["TargetDatabase"]);
        }

        [Fact]
        public void MoveRequestsAreListedByAJsonFilter()
        {
            Create("Mailbox", "xjmove2");
            Create("Mailbox", "xjmove3");
            Ok("POST", "MoveRequest", new { Identity = "xjmove2", TargetDatabase = "xjDB2" });
            Ok("POST", "MoveRequest", new { Identity = "xjmove3", TargetDatabase = "xjDB3" });
            // Here the filter is JSON text rather than the PowerShell expression the recipient
            // lists use; the xj prefix on the database names keeps other tests' DB2 moves out of
            // the match.
            JToken list = Ok("GET", "MoveRequest?filter=" + WebUtility.UrlEncode("{\"TargetDatabase\":\"xjDB2\"}"));
            Assert.Equal(new[] { "xjmove2" }, list.Select(r => (string)r["Identity"]));
        }

        [Fact]
        public void MoveRequestIsUpdated()
        {
            Create("Mailbox", "xjmove4");
            Ok("POST", "MoveRequest", new { Identity = "xjmove4", TargetDatabase = "DB2" });
            Assert.Equal("xjbatch", (string)Ok("PUT", "MoveRequest", new { Identity = "xjmove4", BatchName = "xjbatch" })["BatchName"]);
        }

        [Fact]
        public void MoveRequestIsDeleted()
        {
            Create("Mailbox", "xjmove5");
            Ok("POST", "MoveRequest", new { Identity = "xjmove5", TargetDatabase = "DB2" });
            Assert.True((bool)Ok("DELETE", "MoveRequest/xjmove5"));
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "MoveRequest/xjmove5").Item1);
        }

        [Theory]
        [InlineData("GET", "Mailbox/xjnobody")]
        [InlineData("PUT", "MailUser")]
        [InlineData("DELETE", "MailContact/xjnobody")]
        [InlineData("POST", "DistributionGroup/xjnobody/disable")]
        [InlineData("PUT", "DistributionGroup/xjnobody/members/xjnobody")]
        [InlineData("GET", "MoveRequest/xjnobody")]
        [InlineData("POST", "MoveRequest")]
        public void UnknownIdentityAnswers404(string method, string path)
        {
            // GET and DELETE send no body, while the other methods name xjnobody in the body;
            // every route, including a move for a missing mailbox and a members route whose group
            // and member are both unknown, must answer 404 with the not-found text.
            var reply = Send(method, path, method == "GET" || method == "DELETE" ? null : new { Identity = "xjnobody", DisplayName = "x" });
            Assert.Equal(HttpStatusCode.NotFound, reply.Item1);
            Assert.Contains("'xjnobody' couldn't be found", (string)reply.Item2["message"]);
        }

        [Fact]
        public void MemberThatDoesNotExistAnswers404()
        {
            Ok("POST", "DistributionGroup", new { Name = "xjlonely" });
            Assert.Equal(HttpStatusCode.NotFound, Send("PUT", "DistributionGroup/xjlonely/members/xjghost").Item1);
            // Creating a group with an unknown member also fails with 404 and, as the next GET
            // shows, leaves no group behind.
            Assert.Equal(HttpStatusCode.NotFound, Send("POST", "DistributionGroup", new { Name = "xjghosts", Members = new[] { "xjghost" } }).Item1);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "DistributionGroup/xjghosts").Item1);
        }

        [Fact]
        public void DuplicateNameFails()
        {
            Create("Mailbox", "xjtwice");
            // A second create with the same name answers 500 with "already exists" in the message,
            // and so does a second move for the same mailbox.
            var reply = Send("POST", "Mailbox", NewRecipient("Mailbox", "xjtwice"));
            Assert.Equal(HttpStatusCode.InternalServerError, reply.Item1);
            Assert.Contains("already exists", (string)reply.Item2["message"]);
            Ok("POST", "MoveRequest", new { Identity = "xjtwice", TargetDatabase = "DB2" });
            reply = Send("POST", "MoveRequest", new { Identity = "xjtwice", TargetDatabase = "DB3" });
            Assert.Equal(HttpStatusCode.InternalServerError, reply.Item1);
            Assert.Contains("already exists", (string)reply.Item2["message"]);
        }

        [Fact]
        public void ExchangeOnlineCreatesWithoutTheOnPremisesEnableCmdlets()
        {
            // The headers come from ServiceFixture.Msol; the test checks that a MailUser created
            // with them reads back with its Title.
            var headers = ServiceFixture.Msol("MSOL:");
            Ok("POST", "MailUser", NewRecipient("MailUser", "xjonline"), headers);
            Assert.Equal("Engineer", (string)Ok("GET", "MailUser/xjonline", null, headers)["Title"]);
        }

        [Fact]
        public void Exchange2007CreatesAndReadsThroughTheWindowsLogon()
        {
            var headers = new Dictionary<string, string>
            {
                { "server", "EX2K7:mail.example.test" }, { "dc", "dc1.example.test" }, { "username", @"EXAMPLE\admin" }, { "password", "secret" },
            };
            // The server value keeps its prefix as written, and both create and read must succeed
            // with these username and password headers.
            Ok("POST", "Mailbox", NewRecipient("Mailbox", "xj2007"), headers);
            Assert.Equal("xj2007 shown", (string)Ok("GET", "Mailbox/xj2007", null, headers)["DisplayName"]);
            // Outside HTTP, the same arguments given to one manager must return the same session
            // instance; leaving the using block disposes the manager and every session it holds.
            using (var sessions = new ExchangeSessionManager())
            {
                ExchangeSession session = sessions.getSession(headers["server"], headers["dc"], headers["username"], headers["password"], null, null, null, null);
                Assert.Same(session, sessions.getSession(headers["server"], headers["dc"], headers["username"], headers["password"], null, null, null, null));
            }
        }

        [Fact]
        public void SessionWithoutExchangeAnswers404()
        {
            // With these Msol headers and false, the service refuses the Exchange route with 404
            // and this exact message.
            var reply = service.Send("GET", "Mailbox/xjnone", ServiceFixture.Msol("MSOL-NOEX:", false));
            Assert.Equal(HttpStatusCode.NotFound, reply.Item1);
            Assert.Equal("Exchange support is disabled in this session", (string)reply.Item2["message"]);
        }
    }
}
