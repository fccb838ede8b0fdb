/*
 * Turns generic create, read, update, delete and disable calls for named resource types into
 * PowerShell command text, and exposes public wrappers for each type. Each path looks up the
 * type's descriptor in resources, builds arguments with recordToParams, formatIdentity and addDC,
 * and runs the text through invoke. Writes then read the object back with getResource. Creation
 * tries an Enable- cmdlet first when the schema has one, falls back to New-, and then applies
 * further settings through Set- or Update- and any secondary setters. The public Exchange wrappers
 * refuse with NotFound when recipientLookupDisabled is set, while the Mg user wrappers skip that
 * check and pass records through fixMgUserProperties.
 */
using System;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Linq;
using Nancy.IO;

namespace mideDor
{
    public partial class ExchangeSession: IDisposable
    {
        //
        // Resource access and manipulation
        //
        private Record createResource(string resourceName, Record request)
        {
            // An unknown type throws NotFound here, whereas updateResource, deleteResource and
            // disableResource return null or false for an unknown type instead of throwing.
            if (!resources.ContainsKey(resourceName)) { throw new ExchangeException("Unknown Resource Type", HttpStatusCode.NotFound); }
            ResourceDescriptor rd = resources[resourceName];

            Record enableResult = null;
            string cmd;
            // GetAndRemove below takes fields out of request, so this copy lets a failed or
            // skipped enable attempt fall back to New- with every field the caller sent.
            Record originalRequest = request.Copy();
            // The enable path runs only when the schema holds an Enable- cmdlet for the
            // descriptor's resource name; otherwise enableResult stays null and New- is used.
            if (schema.ContainsKey("Enable-" + rd.resourceName))
            {
                try
                {
                    string id = null;
                    // For mailboxes the UserPrincipalName becomes the identity to enable. For
                    // example, a request with both UserPrincipalName and Name removes and uses the
                    // UPN and leaves Name in the request; without a UPN, Name is taken instead.
                    if (resourceName.Equals("Mailbox", StringComparison.OrdinalIgnoreCase))
                    {
                        id = request.GetAndRemove("UserPrincipalName");
                    }
                    if (id == null)
                    {
                        id = request.GetAndRemove("Name");
                    }
                    // With neither field present, nothing is enabled and the New- branch below
                    // creates the object.
                    if (id != null)
                    {
                        // The remaining request fields become the Enable- arguments, and the id is
                        // passed separately as -Identity so it is not sent twice.
                        cmd = recordToParams("Enable-" + rd.resourceName, request);
                        cmd = addDC("Enable-" + rd.resourceName + formatArg("Identity", id) + cmd);
                        enableResult = psObjectToRecord(invoke(new Command(cmd, true), false).First(), rd.resourceName);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure of the enable attempt is logged nowhere and swallowed, including
                    // a Gone raised by invoke after its retries. Restoring the request lets New-
                    // run with the original fields.
                    request = originalRequest;
                }
            }
            // enableResult is still null when the enable path was not available, found no id, or
            // threw.
            if (enableResult == null)
            {
                request = originalRequest;
                cmd = recordToParams("New-" + rd.resourceName, request);
                // First() throws when New- returns no objects, so a creation with no output
                // surfaces as an exception rather than a null record.
                enableResult = psObjectToRecord(invoke(new Command(addDC("New-" + rd.resourceName + cmd), true), false).First(), rd.resourceName);
            }

            string setVerb = "Set-";
            string identity;
            // MoveRequest takes its identity from the request rather than from the created object;
            // the field is removed so it is not turned into a Set- argument.
            if (resourceName.Equals("MoveRequest"))
            {
                identity = request.GetAndRemove("Identity");
            }
            else if (resourceName.StartsWith("Mg"))
            {
                // Mg resources are changed with Update- and are keyed by the Id of the created
                // object, for example New-MgUser followed by Update-MgUser with -UserId set to
                // that Id.
                setVerb = "Update-";
                identity = enableResult.GetFirstValue("Id");
            }
            else
            {
                identity = enableResult.GetFirstValue("Identity"); // Identity may be different than what was provided in Enable-<resource>
            }
            // An empty argument string means the request holds nothing for this cmdlet, and the
            // extra call is skipped.
            cmd = recordToParams(setVerb + rd.resourceName, request);
            if (cmd.Length != 0)
            {
                // formatIdentity chooses the parameter name: -UserId for a GUID Id on MgUser, and
                // -Identity for the non-Mg resources.
                invoke(new Command(addDC(setVerb + rd.resourceName + formatIdentity(rd.resourceName, identity) + cmd), true), false);
            }

            // Each secondary setter runs with the primary identity, and only when the schema has
            // its Set- cmdlet and the request yields arguments for it.
            if (rd.secondaryResourceSetters != null)
            {
                foreach (string secondaryResource in rd.secondaryResourceSetters)
                {
                    if (schema.ContainsKey("Set-" + secondaryResource))
                    {
                        cmd = recordToParams("Set-" + secondaryResource, request);
                        if (cmd.Length != 0)
                        {
                            invoke(new Command(addDC("Set-" + secondaryResource + formatIdentity(secondaryResource, identity) + cmd), true), false);
                        }
                    }
                }
            }
            // The object is read again by identity, so the caller gets its state after every
            // setter ran rather than the output of creation.
            return getResource(resourceName, identity);
        }

        private Record updateResource(string resourceName, Record request)
        {
            if (!resources.ContainsKey(resourceName)) { return null; }
            ResourceDescriptor rd = resources[resourceName];

            // The key is removed so it is not passed again as a parameter. Mg resources are keyed
            // by Id and use Update-, and every other resource uses Identity and Set-.
            string originalIdentity = request.GetAndRemove(resourceName.StartsWith("Mg") ? "Id" : "Identity");
            string setVerb = resourceName.StartsWith("Mg") ? "Update-" : "Set-";
            string cmd = recordToParams(setVerb + rd.resourceName, request);
            if (cmd.Length != 0)
            {
                string s;
                if (resourceName.Equals("DistributionGroup"))
                {
                    // Only distribution group updates add -BypassSecurityGroupManagerCheck; the
                    // argument is placed before the identity and the other arguments.
                    s = setVerb + rd.resourceName + " -BypassSecurityGroupManagerCheck" + formatIdentity(rd.resourceName, originalIdentity) + cmd;
                } else {
                    s = setVerb + rd.resourceName + formatIdentity(rd.resourceName, originalIdentity) + cmd;
                }
                invoke(new Command(addDC(s), true), false);
            }

            // Secondary setters always use the Set- verb, even for Mg resources, and receive the
            // same identity as the primary update.
            if (rd.secondaryResourceSetters != null)
            {
                foreach (string secondaryResource in rd.secondaryResourceSetters)
                {
                    string secondaryIdentity = null;
                    if (schema.ContainsKey("Set-" + secondaryResource))
                    {
                        cmd = recordToParams("Set-" + secondaryResource, request);
                        if (cmd.Length != 0)
                        {
                            invoke(new Command(addDC("Set-" + secondaryResource + formatIdentity(secondaryResource, originalIdentity) + cmd), true), false);
                            if (secondaryIdentity != null)
                            {
                                originalIdentity = secondaryIdentity;
                            }
                        }
                    }
                }
            }

            // The result is read back through getResource under the identity the caller sent, not
            // one reported by a cmdlet.
            return getResource(resourceName, originalIdentity);
        }

        private bool deleteResource(string resourceName, string identity)
        {
            if (!resources.ContainsKey(resourceName)) { return false; }
            ResourceDescriptor rd = resources[resourceName];

            // -Confirm:$false turns off PowerShell's confirmation prompt, which a pipeline run
            // without a host could not answer.
            string cmd = "Remove-" + rd.resourceName + " -Confirm:$false";
            cmd += formatIdentity(rd.resourceName, identity);
            cmd = addDC(cmd);
            invoke(new Command(cmd, true), false);
            // true only says that invoke did not throw; cmdlet errors reach the caller as an
            // ExchangeException with NotFound or InternalServerError.
            return true;
        }

        private bool disableResource(string resourceName, string identity)
        {
            if (!resources.ContainsKey(resourceName)) { return false; }
            ResourceDescriptor rd = resources[resourceName];

            // Built the same way as the removal, but with the Disable- verb and the identity
            // argument last.
            string cmd = "Disable-" + rd.resourceName + " -Confirm:$false" + formatIdentity(rd.resourceName, identity);
            cmd = addDC(cmd);
            invoke(new Command(cmd, true), false);
            return true;
        }

        public Record getMailbox(string identity)
        {
            // Every public Exchange wrapper checks this flag first and reports NotFound, so a
            // session without Exchange support reads as a missing resource rather than a server
            // error.
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return getResource("Mailbox", identity);
        }

        public List<Record> getMailboxes(string filter, string maxResults)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return getResources("Mailbox", filter, maxResults);
        }

        public Record createMailbox(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return createResource("Mailbox", request);
        }
        public Record updateMailbox(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return updateResource("Mailbox", request);
        }
        public bool deleteMailbox(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return deleteResource("Mailbox", identity);
        }
        public bool disableMailbox(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return disableResource("Mailbox", identity);
        }

        public Record getDistributionGroup(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            Record rec = getResource("DistributionGroup", identity);
            // Members are looked up by the Identity the group reports, not by the value the caller
            // passed, which may be a name or an address.
            List<string> members = getDistributionGroupMembers(rec.GetFirstValue("Identity"));

            // getMemberIdentities returns null after a logged failure; the Members field is then
            // left out rather than set empty.
            if (members != null)
            {
                rec.AddValues("Members", members);
            }

            return rec;
        }
        public List<Record> getDistributionGroups(string filter, string maxResults)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            // One extra member lookup runs for each group, so a page of N groups costs N+1
            // pipeline runs. This local list shadows the resources field of the class.
            List<Record> resources = getResources("DistributionGroup", filter, maxResults);

            foreach (Record rec in resources)
            {
                List<string> members = getDistributionGroupMembers(rec.GetFirstValue("Identity"));

                if (members != null)
                {
                    rec.AddValues("Members", members);
                }
            }

            return resources;
        }
        public Record createDistributionGroup(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return createResource("DistributionGroup", request);
        }
        public Record updateDistributionGroup(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return updateResource("DistributionGroup", request);
        }
        public bool deleteDistributionGroup(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return deleteResource("DistributionGroup", identity);
        }
        public bool disableDistributionGroup(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return disableResource("DistributionGroup", identity);
        }

        private List<string> getDistributionGroupMembers(string identity)
        {
            // -ResultSize unlimited returns every member instead of the cmdlet's default page, and
            // each member is reported by its Identity property.
            string cmd = "Get-DistributionGroupMember" + formatArg("Identity", identity) + " -ResultSize unlimited";
            cmd = addDC(cmd);
            string[] filter = { "Identity" };
            return getMemberIdentities(cmd, filter);
        }

        public bool addDistributionGroupMember(string identity, string member)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            // -Confirm:$false avoids a prompt, and the bypass flag matches the one used for group
            // updates.
            string cmd = "Add-DistributionGroupMember -Confirm:$false" + formatArg("Identity", identity) + " -BypassSecurityGroupManagerCheck" + formatArg("Member", member);
            cmd = addDC(cmd);
            invoke(new Command(cmd, true), false);
            return true;
        }

        public bool removeDistributionGroupMember(string identity, string member)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            string cmd = "Remove-DistributionGroupMember -Confirm:$false" + formatArg("Identity", identity) + " -BypassSecurityGroupManagerCheck" + formatArg("Member", member);
            cmd = addDC(cmd);
            invoke(new Command(cmd, true), false);
            return true;
        }

        public Record getMailContact(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return getResource("MailContact", identity);
        }
        public List<Record> getMailContacts(string filter, string maxResults)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return getResources("MailContact", filter, maxResults);
        }
        public Record createMailContact(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return createResource("MailContact", request);
        }
        public Record updateMailContact(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return updateResource("MailContact", request);
        }
        public bool deleteMailContact(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return deleteResource("MailContact", identity);
        }
        public bool disableMailContact(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return disableResource("MailContact", identity);
        }

        public Record getMailUser(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return getResource("MailUser", identity);
        }
        public List<Record> getMailUsers(string filter, string maxResults)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return getResources("MailUser", filter, maxResults);
        }
        public Record createMailUser(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return createResource("MailUser", request);
        }
        public Record updateMailUser(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return updateResource("MailUser", request);
        }
        public bool deleteMailUser(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return deleteResource("MailUser", identity);
        }
        public bool disableMailUser(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return disableResource("MailUser", identity);
        }

        public Record getMoveRequest(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return getResource("MoveRequest", identity);
        }
        public List<Record> getMoveRequests(string filter, string maxResults)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            // Move requests are listed with a command built here rather than through getResources.
            // formatArg returns an empty string for a null maxResults, so no -ResultSize is sent,
            // and the JSON filter is turned into cmdlet parameters.
            string cmd = "Get-MoveRequest" + formatArg("ResultSize", maxResults) + jsonRecordToParams("Get-MoveRequest", filter);
            cmd = addDC(cmd);
            try {
                ICollection<PSObject> result = invoke(new Command(cmd, true), false);
                return psObjectsToRecords(result, "MoveRequest");
            } catch (Exception ex) {
                // The error is logged here before it is rethrown to the caller.
                Logger.error(ex.ToString());
                throw;
            }
            return null;
        }
        public Record createMoveRequest(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return createResource("MoveRequest", request);
        }
        public Record updateMoveRequest(Record request)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return updateResource("MoveRequest", request);
        }
        public bool deleteMoveRequest(string identity)
        {
            if (recipientLookupDisabled) { throw new ExchangeException("Exchange support is disabled in this session", HttpStatusCode.NotFound); }
            return deleteResource("MoveRequest", identity);
        }

        public Record getMgUser(string userId)
        {
            // Mg user wrappers do not check recipientLookupDisabled, and each record they return
            // passes through fixMgUserProperties.
            Record rec = getResource("MgUser", userId);
            fixMgUserProperties(rec);
            return rec;
        }
        public List<Record> getMgUsers(string filter, string maxResults)
        {
            // Lists go through getMgResources rather than getResources, and every record in the
            // result is fixed in place.
            List<Record> resources = getMgResources("MgUser", filter, maxResults);

            foreach (Record rec in resources)
            {
                fixMgUserProperties(rec);
            }

            return resources;
        }
        public Record createMgUser(Record request)
        {
            // Creation runs New-MgUser and then Update-MgUser with the leftover fields, keyed by
            // the new Id, before the record is fixed.
            Record rec = createResource("MgUser", request);
            fixMgUserProperties(rec);
            return rec;
        }
        public Record updateMgUser(Record request)
        {
            Record rec = updateResource("MgUser", request);
            fixMgUserProperties(rec);
            return rec;
        }
        public bool deleteMgUser(string userId)
        {
            // A non-GUID userId is resolved in the session by the Get-MgUser-UserId helper, so
            // defineMgIdentityHelpers must already have run in this runspace.
            return deleteResource("MgUser", userId);
        }
    }
}
