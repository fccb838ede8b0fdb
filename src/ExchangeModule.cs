using Nancy;
using Nancy.ModelBinding;
using System;
using System.Linq;

namespace mideDor
{
    public partial class ExchangeModule : NancyModule, IDisposable
    {
        private ExchangeSessionManager sessionManager;

        public ExchangeModule(ExchangeSessionManager sessionManager)
        {
            this.sessionManager = sessionManager;

            Get["/Mailbox"] = _ => session().getMailboxes(query("filter"), query("maxResults"));
            Get["/Mailbox/{identity}"] = p => session().getMailbox((string)p.identity);
            Post["/Mailbox"] = _ => session().createMailbox(body());
            Put["/Mailbox"] = _ => session().updateMailbox(body());
            Delete["/Mailbox/{identity}"] = p => session().deleteMailbox((string)p.identity);
            Post["/Mailbox/{identity}/disable"] = p => session().disableMailbox((string)p.identity);

            Get["/MailUser"] = _ => session().getMailUsers(query("filter"), query("maxResults"));
            Get["/MailUser/{identity}"] = p => session().getMailUser((string)p.identity);
            Post["/MailUser"] = _ => session().createMailUser(body());
            Put["/MailUser"] = _ => session().updateMailUser(body());
            Delete["/MailUser/{identity}"] = p => session().deleteMailUser((string)p.identity);
            Post["/MailUser/{identity}/disable"] = p => session().disableMailUser((string)p.identity);

            Get["/MailContact"] = _ => session().getMailContacts(query("filter"), query("maxResults"));
            Get["/MailContact/{identity}"] = p => session().getMailContact((string)p.identity);
            Post["/MailContact"] = _ => session().createMailContact(body());
            Put["/MailContact"] = _ => session().updateMailContact(body());
            Delete["/MailContact/{identity}"] = p => session().deleteMailContact((string)p.identity);
            Post["/MailContact/{identity}/disable"] = p => session().disableMailContact((string)p.identity);

            Get["/DistributionGroup"] = _ => session().getDistributionGroups(query("filter"), query("maxResults"));
            Get["/DistributionGroup/{identity}"] = p => session().getDistributionGroup((string)p.identity);
            Post["/DistributionGroup"] = _ => session().createDistributionGroup(body());
            Put["/DistributionGroup"] = _ => session().updateDistributionGroup(body());
            Delete["/DistributionGroup/{identity}"] = p => session().deleteDistributionGroup((string)p.identity);
            Post["/DistributionGroup/{identity}/disable"] = p => session().disableDistributionGroup((string)p.identity);
            Put["/DistributionGroup/{identity}/members/{member}"] = p => session().addDistributionGroupMember((string)p.identity, (string)p.member);
            Delete["/DistributionGroup/{identity}/members/{member}"] = p => session().removeDistributionGroupMember((string)p.identity, (string)p.member);

            Get["/MoveRequest"] = _ => session().getMoveRequests(query("filter"), query("maxResults"));
            Get["/MoveRequest/{identity}"] = p => session().getMoveRequest((string)p.identity);
            Post["/MoveRequest"] = _ => session().createMoveRequest(body());
            Put["/MoveRequest"] = _ => session().updateMoveRequest(body());
            Delete["/MoveRequest/{identity}"] = p => session().deleteMoveRequest((string)p.identity);

            Get["/MgUser"] = _ => session().getMgUsers(query("filter"), query("maxResults"));
            Get["/MgUser/{identity}"] = p => session().getMgUser((string)p.identity);
            Post["/MgUser"] = _ => session().createMgUser(body());
            Put["/MgUser"] = _ => session().updateMgUser(body());
            Delete["/MgUser/{identity}"] = p => session().deleteMgUser((string)p.identity);

            Get["/MgGroup"] = _ => session().getMgGroups(query("filter"), query("maxResults"));
            Get["/MgGroup/{identity}"] = p => session().getMgGroup((string)p.identity);
            Post["/MgGroup"] = _ => session().createMgGroup(body());
            Put["/MgGroup"] = _ => session().updateMgGroup(body());
            Delete["/MgGroup/{identity}"] = p => session().deleteMgGroup((string)p.identity);
            Put["/MgGroup/{identity}/members/{member}"] = p => session().addMgGroupMember((string)p.identity, (string)p.member);
            Delete["/MgGroup/{identity}/members/{member}"] = p => session().removeMgGroupMember((string)p.identity, (string)p.member);

            Get["/MgDirectoryRole"] = _ => session().getMgDirectoryRoles(query("filter"), query("maxResults"));
            Get["/MgDirectoryRole/{identity}"] = p => session().getMgDirectoryRole((string)p.identity);
            Put["/MgDirectoryRole/{identity}/members/{member}"] = p => session().addMgDirectoryRoleMember((string)p.identity, (string)p.member);
            Delete["/MgDirectoryRole/{identity}/members/{member}"] = p => session().removeMgDirectoryRoleMember((string)p.identity, (string)p.member);

            Delete["/UserRecycleBin"] = _ => session().deleteUserRecycleBin();

            Get["/SPOSiteGroup"] = _ => session().getSPOSiteGroups(query("site"), query("maxResults"));
            Get["/SPOSiteGroup/{identity}"] = p => session().getSPOSiteGroup(query("site"), (string)p.identity);
            Post["/SPOSiteGroup"] = _ => session().createSPOSiteGroup(body());
            Put["/SPOSiteGroup"] = _ => session().updateSPOSiteGroup(body());
            Delete["/SPOSiteGroup/{identity}"] = p => session().deleteSPOSiteGroup(query("site"), (string)p.identity);
            Put["/SPOSiteGroup/{identity}/members/{member}"] = p => session().addSPOSiteGroupMember(query("site"), (string)p.identity, (string)p.member);
            Delete["/SPOSiteGroup/{identity}/members/{member}"] = p => session().removeSPOSiteGroupMember(query("site"), (string)p.identity, (string)p.member);
        }

        // The credentials come in request headers named like the ExchangeSession constructor's parameters.
        private ExchangeSession session()
        {
            Func<string, string> header = name => Request.Headers[name].FirstOrDefault();
            return sessionManager.getSession(header("server"), header("dc"), header("username"), header("password"),
                header("appId"), header("certThumbprint"), header("org"), header("tenantId"));
        }

        private string query(string name)
        {
            return Request.Query[name].HasValue ? (string)Request.Query[name] : null;
        }

        // Nancy's binder copies only settable properties into a new model, so the JSON object is read
        // by the Bootstrapper's body deserializer itself.
        private Record body()
        {
            return (Record)new JSONRecordBodyDeserializer().Deserialize(Request.Headers.ContentType, Request.Body, new BindingContext { DestinationType = typeof(Record) });
        }

        public void Dispose()
        {
            // Clears only the module's reference; the manager's own cleanup isn't invoked here.
            sessionManager = null;
        }
    }
}
