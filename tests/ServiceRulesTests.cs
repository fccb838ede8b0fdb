/*
 * Checks the service's error replies and some helper classes on their own. Unknown paths and
 * missing credential headers must come back as JSON errors with set messages, and Record must
 * merge, copy, rename and read field values by its rules. The random string generator must draw
 * only from the given characters, and the logger must mask plain-text passwords in its file in the
 * temp folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace mideDor.Tests
{
    [Collection("service")]
    public class ErrorReplyTests
    {
        private readonly ServiceFixture service;

        public ErrorReplyTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void UnknownPathAnswersJson404()
        {
            var reply = service.Send("GET", "nothing", new Dictionary<string, string>());
            Assert.Equal(HttpStatusCode.NotFound, reply.Item1);
            // Even a route that does not exist answers with a JSON body whose message is NotFound.
            Assert.Equal("NotFound", (string)reply.Item2["message"]);
        }

        [Fact]
        public void JsonErrorWithACharsetIsKept()
        {
            var context = new Nancy.NancyContext { Response = new Nancy.Response { ContentType = "application/json; charset=utf-8" } };
            // A response that is already JSON, here with a charset after the media type, is not
            // taken over by the handler, so its own error body reaches the client.
            Assert.False(new StatusCodeHandler().HandlesStatusCode(Nancy.HttpStatusCode.BadRequest, context));
        }

        [Theory]
        [InlineData("server", "Missing server.")]
        [InlineData("username", "Missing username.")]
        [InlineData("password", "Missing password.")]
        [InlineData("appId", "Missing Azure Application ID.")]
        [InlineData("certThumbprint", "Missing Certificate Thumbprint.")]
        [InlineData("org", "Missing Organization.")]
        [InlineData("tenantId", "Missing Azure Tenant ID.")]
        public void MissingCredentialAnswers400(string missing, string message)
        {
            // A kept session for the same server must not turn the missing value into a 500.
            service.Send("GET", "MgUser/x", ServiceFixture.Msol("MSOL:"));
            var headers = ServiceFixture.Msol("MSOL:");
            // Each case drops exactly one of the seven headers, and the message names that value.
            headers.Remove(missing);
            var reply = service.Send("GET", "MgUser/x", headers);
            Assert.Equal(HttpStatusCode.BadRequest, reply.Item1);
            Assert.Equal(message, (string)reply.Item2["message"]);
        }
    }

    public class RecordTests
    {
        [Fact]
        public void AddValueTurnsAFieldIntoAListWithoutRepeats()
        {
            var record = new Record();
            record.AddValue("Mail", "a");
            Assert.Equal("a", record["Mail"]);
            // Field names match without regard to case, and a value already present is not added
            // again, so the field stays the single string a.
            record.AddValue("mail", "a");
            Assert.Equal("a", record["Mail"]);
            record.AddValue("Mail", "b");
            record.AddValue("Mail", "b");
            // The second distinct value turns the field into a list, and the repeated b is kept
            // once.
            Assert.Equal(new object[] { "a", "b" }, ((IList)record["Mail"]).Cast<object>());
        }

        [Fact]
        public void CopyHasListsOfItsOwnAndUnwrapsSingleValues()
        {
            var record = new Record();
            record["One"] = new ArrayList { "x" };
            record["Many"] = new ArrayList { "a", "b" };
            var copy = record.Copy();
            // In the copy, a one-item list is unwrapped to its item.
            Assert.Equal("x", copy["One"]);
            ((IList)record["Many"]).Add("c");
            // The copy has a list of its own: adding c to the original leaves the copy at 2 items.
            Assert.Equal(2, ((IList)copy["Many"]).Count);
        }

        [Fact]
        public void RenameFieldMovesTheValueOrDropsTheNewName()
        {
            var record = new Record();
            record["LoginName"] = "Editors";
            record.RenameField("LoginName", "Name");
            Assert.False(record.ContainsKey("LoginName"));
            Assert.Equal("Editors", record["Name"]);
            record["Owner"] = "stale";
            // When the old name is absent, the new name is removed, so the stale Owner is dropped.
            record.RenameField("OwnerLoginName", "Owner");
            Assert.False(record.ContainsKey("Owner"));
        }

        [Fact]
        public void GetFirstValueReadsListsAndSingleValues()
        {
            var record = new Record();
            record["Single"] = "s";
            record["List"] = new ArrayList { "a", "b" };
            record["Empty"] = new ArrayList();
            Assert.Equal("s", record.GetFirstValue("Single"));
            Assert.Equal("a", record.GetFirstValue("List"));
            // An empty list and a missing field both give null.
            Assert.Null(record.GetFirstValue("Empty"));
            Assert.Null(record.GetFirstValue("Missing"));
        }
    }

    public class RandomStringGeneratorTests
    {
        [Fact]
        public void GeneratesTheLengthFromTheGivenCharacters()
        {
            string text = RandomStringGenerator.generateRandomString(RandomStringGenerator.DIGITS, 200);
            Assert.Equal(200, text.Length);
            Assert.All(text, c => Assert.Contains(c, RandomStringGenerator.DIGITS));
            // All ten digits must appear; if draws are even, the chance that a digit is missing
            // from 200 is about 10 × 0.9^200, near 7 in a billion.
            Assert.Equal(10, text.Distinct().Count());
            Assert.Equal("", RandomStringGenerator.generateRandomString(RandomStringGenerator.DIGITS, 0));
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void MasksThePlainTextPassword()
        {
            Logger.openLog();
            Logger.info("$password = ConvertTo-SecureString 'Sup3rSecret' -AsPlainText -Force");
            Logger.closeLog();
            string log;
            // FileShare.ReadWrite lets the file be read even if the logger still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(Path.Combine(Path.GetTempPath(), "mideDor.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                log = reader.ReadToEnd();
            }
            Assert.DoesNotContain("Sup3rSecret", log);
            // The text after $password = is replaced by six asterisks.
            Assert.Contains("$password = ******", log);
        }
    }
}
