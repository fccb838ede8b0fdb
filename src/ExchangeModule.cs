/*
 * Serves an HTTP API for mailboxes, mail users, contacts, distribution groups, move requests, Mg
 * users, groups and directory roles, the user recycle bin and SPO site groups. Each route opens an
 * ExchangeSession from the request's headers at request time, calls one session method with values
 * from the path, the query string or a JSON body, and hands back the result or a 404. The injected
 * ExchangeSessionManager is the only state the routes share, and session() reaches it on every
 * call.
 */
using Nancy;
using Nancy.ModelBinding;
using System;
using System.Linq;

namespace mideDor
{
    public partial class ExchangeModule : NancyModule, IDisposable
    {
        /// <summary>
        /// Set by the constructor and read by session() on each request; Dispose clears it.
        /// </summary>
        private ExchangeSessionManager sessionManager;

        /// <summary>
        /// Nancy runs these lambdas only when a request matches, so nothing touches a session while
        /// the module is being built. Collection routes pass query values, item routes pass the
        /// {identity} segment, and PUT on a collection is an update. Member routes add with PUT and
        /// remove with DELETE, so PUT /MgGroup/g1/members/u1 calls addMgGroupMember("g1", "u1").
        /// </summary>
        public ExchangeModule(ExchangeSessionManager sessionManager)
        {
            this.sessionManager = sessionManager;

            // When filter or maxResults is missing, query() passes null; maxResults goes through
            // as a string, unparsed here.
            Get["/Mailbox"] = _ => found(session().getMailboxes(query("filter"), query("maxResults")));
            // The captured path segment is dynamic, so it is cast to string before the session
            // method sees it.
            Get["/Mailbox/{identity}"] = p => found(session().getMailbox((string)p.identity));
            Post["/Mailbox"] = _ => found(session().createMailbox(body()));
            // The path has no identity here, so the body Record is the update call's only input.
            Put["/Mailbox"] = _ => found(session().updateMailbox(body()));
            Delete["/Mailbox/{identity}"] = p => found(session().deleteMailbox((string)p.identity));
            // Disable is a POST route of its own, apart from the DELETE route above.
            Post["/Mailbox/{identity}/disable"] = p => found(session().disableMailbox((string)p.identity));

            Get["/MailUser"] = _ => found(session().getMailUsers(query("filter"), query("maxResults")));
            Get["/MailUser/{identity}"] = p => found(session().getMailUser((string)p.identity));
            Post["/MailUser"] = _ => found(session().createMailUser(body()));
            Put["/MailUser"] = _ => found(session().updateMailUser(body()));
            Delete["/MailUser/{identity}"] = p => found(session().deleteMailUser((string)p.identity));
            Post["/MailUser/{identity}/disable"] = p => found(session().disableMailUser((string)p.identity));

            Get["/MailContact"] = _ => found(session().getMailContacts(query("filter"), query("maxResults")));
            Get["/MailContact/{identity}"] = p => found(session().getMailContact((string)p.identity));
            Post["/MailContact"] = _ => found(session().createMailContact(body()));
            Put["/MailContact"] = _ => found(session().updateMailContact(body()));
            Delete["/MailContact/{identity}"] = p => found(session().deleteMailContact((string)p.identity));
            Post["/MailContact/{identity}/disable"] = p => found(session().disableMailContact((string)p.identity));

            Get["/DistributionGroup"] = _ => found(session().getDistributionGroups(query("filter"), query("maxResults")));
            Get["/DistributionGroup/{identity}"] = p => found(session().getDistributionGroup((string)p.identity));
            Post["/DistributionGroup"] = _ => found(session().createDistributionGroup(body()));
            Put["/DistributionGroup"] = _ => found(session().updateDistributionGroup(body()));
            Delete["/DistributionGroup/{identity}"] = p => found(session().deleteDistributionGroup((string)p.identity));
            Post["/DistributionGroup/{identity}/disable"] = p => found(session().disableDistributionGroup((string)p.identity));
            Put["/DistributionGroup/{identity}/members/{member}"] = p => found(session().addDistributionGroupMember((string)p.identity, (string)p.member));
            Delete["/DistributionGroup/{identity}/members/{member}"] = p => found(session().removeDistributionGroupMember((string)p.identity, (string)p.member));

            Get["/MoveRequest"] = _ => found(session().getMoveRequests(query("filter"), query("maxResults")));
            Get["/MoveRequest/{identity}"] = p => found(session().getMoveRequest((string)p.identity));
            Post["/MoveRequest"] = _ => found(session().createMoveRequest(body()));
            Put["/MoveRequest"] = _ => found(session().updateMoveRequest(body()));
            Delete["/MoveRequest/{identity}"] = p => found(session().deleteMoveRequest((string)p.identity));

            Get["/MgUser"] = _ => found(session().getMgUsers(query("filter"), query("maxResults")));
            Get["/MgUser/{identity}"] = p => found(session().getMgUser((string)p.identity));
            Post["/MgUser"] = _ => found(session().createMgUser(body()));
            Put["/MgUser"] = _ => found(session().updateMgUser(body()));
            Delete["/MgUser/{identity}"] = p => found(session().deleteMgUser((string)p.identity));

            Get["/MgGroup"] = _ => found(session().getMgGroups(query("filter"), query("maxResults")));
            Get["/MgGroup/{identity}"] = p => found(session().getMgGroup((string)p.identity));
            Post["/MgGroup"] = _ => found(session().createMgGroup(body()));
            Put["/MgGroup"] = _ => found(session().updateMgGroup(body()));
            Delete["/MgGroup/{identity}"] = p => found(session().deleteMgGroup((string)p.identity));
            Put["/MgGroup/{identity}/members/{member}"] = p => found(session().addMgGroupMember((string)p.identity, (string)p.member));
            Delete["/MgGroup/{identity}/members/{member}"] = p => found(session().removeMgGroupMember((string)p.identity, (string)p.member));

            Get["/MgDirectoryRole"] = _ => found(session().getMgDirectoryRoles(query("filter"), query("maxResults")));
            Get["/MgDirectoryRole/{identity}"] = p => found(session().getMgDirectoryRole((string)p.identity));
            Put["/MgDirectoryRole/{identity}/members/{member}"] = p => found(session().addMgDirectoryRoleMember((string)p.identity, (string)p.member));
            Delete["/MgDirectoryRole/{identity}/members/{member}"] = p => found(session().removeMgDirectoryRoleMember((string)p.identity, (string)p.member));

            // Takes no input from the request beyond the session headers.
            Delete["/UserRecycleBin"] = _ => found(session().deleteUserRecycleBin());

            // SharePoint site groups are scoped by a site query value instead of a filter, and
            // every route below reads it as well: GET /SPOSiteGroup/g1?site=s calls
            // getSPOSiteGroup("s", "g1"), and a missing site becomes null.
            Get["/SPOSiteGroup"] = _ => found(session().getSPOSiteGroups(query("site"), query("maxResults")));
            Get["/SPOSiteGroup/{identity}"] = p => found(session().getSPOSiteGroup(query("site"), (string)p.identity));
            Post["/SPOSiteGroup"] = _ => found(session().createSPOSiteGroup(body()));
            Put["/SPOSiteGroup"] = _ => found(session().updateSPOSiteGroup(body()));
            Delete["/SPOSiteGroup/{identity}"] = p => found(session().deleteSPOSiteGroup(query("site"), (string)p.identity));
            Put["/SPOSiteGroup/{identity}/members/{member}"] = p => found(session().addSPOSiteGroupMember(query("site"), (string)p.identity, (string)p.member));
            Delete["/SPOSiteGroup/{identity}/members/{member}"] = p => found(session().removeSPOSiteGroupMember(query("site"), (string)p.identity, (string)p.member));
        }

        // The credentials come in request headers named like the ExchangeSession constructor's parameters.
        private ExchangeSession session()
        {
            // FirstOrDefault gives null for an absent header, and if a header repeats, only its
            // first value is used.
            Func<string, string> header = name => Request.Headers[name].FirstOrDefault();
            // The arguments are passed by position, so their order must match getSession's
            // parameters.
            return sessionManager.getSession(header("server"), header("dc"), header("username"), header("password"),
                header("appId"), header("certThumbprint"), header("org"), header("tenantId"));
        }

        // A session method's null answers 404, which StatusCodeHandler turns into a JSON error.
        private static object found(object result)
        {
            // A null result is replaced by the status code, which Nancy sends as a response; for
            // example, getMailbox("x") returning null answers 404, and any other value is sent as
            // the response model.
            return result ?? HttpStatusCode.NotFound;
        }

        private string query(string name)
        {
            // HasValue is false when the parameter is absent, which gives null; when the parameter
            // is present, its dynamic value is cast to string.
            return Request.Query[name].HasValue ? (string)Request.Query[name] : null;
        }

        // Nancy's binder copies only settable properties into a new model, so the JSON object is read
        // by the Bootstrapper's body deserializer itself.
        private Record body()
        {
            // A new deserializer reads the request stream with the request's Content-Type, and
            // DestinationType tells it to build a Record.
            return (Record)new JSONRecordBodyDeserializer().Deserialize(Request.Headers.ContentType, Request.Body, new BindingContext { DestinationType = typeof(Record) });
        }

        public void Dispose()
        {
            // Only the reference is dropped; the manager itself is not disposed here.
            sessionManager = null;
        }
    }
}
