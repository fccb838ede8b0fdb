/*
 * Reads and changes Microsoft Graph users, groups and directory roles and SharePoint Online site
 * groups by building PowerShell command text, running it as a script through invoke and turning
 * the returned PSObjects into Record objects. Group and role reads first fetch the resource
 * records, then run one extra member query per record, so listing N groups issues N+1 commands.
 * User licence data is rebuilt in place on an existing user Record. Add and remove operations
 * return true once invoke returns, without inspecting its output.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Management.Automation.Runspaces;

namespace mideDor
{
    public partial class ExchangeSession : IDisposable
    {
        /// <summary>
        /// Rewrites the licence fields of mgUser in place; an unlicensed user is left untouched.
        /// Example: one assigned SKU whose plans are A (Success) and B (Disabled) gives Licenses =
        /// [that SkuId] and one LicenseOptions entry {SkuId, DisabledPlans = [B]}. A licensed user
        /// causes Get-MgUserLicenseDetail to run twice, once in isMgUserLicensed and once here.
        /// </summary>
        private void fixMgUserProperties(Record mgUser)
        {
            if (isMgUserLicensed(mgUser.GetFirstValue("Id")))
            {
                List<Record> mgUserLicenseDetails = getMgUserLicenseDetail(mgUser.GetFirstValue("Id"));
                // The rename happens before the loop, so whatever Licenses held is kept under
                // LicensesExt and the new Licenses field holds only the SkuIds added below.
                mgUser.RenameField("Licenses", "LicensesExt");
                foreach (Record mgUserLicenseDetail in mgUserLicenseDetails)
                {
                    // add licensed SkuIds:
                    mgUser.AddValue("Licenses", mgUserLicenseDetail["SkuId"]);

                    // add disabled plans:
                    List<string> disabledPlans = new List<string>();
                    // Only plans whose ProvisioningStatus equals the exact string Disabled are
                    // collected; any other status counts as enabled.
                    foreach(Record serviceplan in mgUserLicenseDetail.GetValues("ServicePlans"))
                        if ("Disabled".Equals(serviceplan["ProvisioningStatus"]))
                            disabledPlans.Add(serviceplan["ServicePlanName"]);

                    // create LicenseOption if any:
                    if(disabledPlans.Count > 0)
                    {
                        // An entry is built only for SKUs with at least one disabled plan, so a
                        // fully enabled SKU appears in Licenses but not in LicenseOptions.
                        Record licenseOption = new Record();
                        licenseOption.AddValue("SkuId", mgUserLicenseDetail["SkuId"]);
                        licenseOption.AddValues("DisabledPlans", disabledPlans);
                        mgUser.AddValue("LicenseOptions", licenseOption);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the cmdlet without the flattening pipeline and only counts the objects; zero means
        /// unlicensed, and the objects themselves are discarded.
        /// </summary>
        private bool isMgUserLicensed(string userId)
        {
            Command getMgUserLicenseDetail = new Command("Get-MgUserLicenseDetail" + formatIdentity("MgUser", userId), true);
            ICollection<PSObject> output = invoke(getMgUserLicenseDetail, false);
            return (output.Count > 0);
        }

        private List<Record> getMgUserLicenseDetail(string userId)
        {
            // Asks for the user's own licence details, so ServicePlans here lists every plan of
            // each assigned SKU with its ProvisioningStatus for this user. The inner plans are
            // flattened to pscustomobjects so psObjectsToRecords sees plain properties.
            Command getMgUserLicenseDetail =
                new Command("Get-MgUserLicenseDetail" + formatIdentity("MgUser", userId) + " | ForEach-Object {\r\n" +
                "    [pscustomobject]@{\r\n" +
                "        Id = $_.Id\r\n" +
                "        SkuId = $_.SkuId\r\n" +
                "        SkuPartNumber = $_.SkuPartNumber\r\n" +
                "        ServicePlans = $_.ServicePlans | ForEach-Object {\r\n" +
                "            [pscustomobject]@{\r\n" +
                "                ServicePlanId = $_.ServicePlanId\r\n" +
                "                ServicePlanName = $_.ServicePlanName\r\n" +
                "                AppliesTo = $_.AppliesTo\r\n" +
                "                ProvisioningStatus = $_.ProvisioningStatus\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "    }\r\n" +
                "}", true);
            ICollection<PSObject> psObjects = invoke(getMgUserLicenseDetail, false);
            // These records feed fixMgUserProperties, which reads SkuId and the flattened
            // ServicePlans with their ServicePlanName and ProvisioningStatus.
            return psObjectsToRecords(psObjects, "MgUserLicenseDetail");
        }

        // 'MgGroup' Functions

        public Record getMgGroup(string identity)
        {
            // Members are queried by the Id read back from the fetched record, not by the identity
            // argument, so a lookup by any identity form still queries members by object id.
            Record mgGroup = getResource("MgGroup", identity);
            List<string> members = getMgGroupMembers(mgGroup.GetFirstValue("Id"));
            // When getMemberIdentities returns null the Members field is left absent rather than
            // set empty.
            if(members != null)
                mgGroup.AddValues("Members", members);

            return mgGroup;
        }

        public List<Record> getMgGroups(string filter, string maxResults)
        {
            // Members are fetched group by group after the listing, one Get-MgGroupMember command
            // per returned group.
            List<Record> mgGroups = getMgResources("MgGroup", filter, maxResults);
            foreach (Record group in mgGroups)
            {
                List<string> members = getMgGroupMembers(group.GetFirstValue("Id"));
                if (members != null)
                    group.AddValues("Members", members);
            }

            return mgGroups;
        }

        public Record createMgGroup(Record request)
        {
            return createResource("MgGroup", request);
        }

        public Record updateMgGroup(Record request)
        {
            return updateResource("MgGroup", request);
        }

        public bool deleteMgGroup(string groupId)
        {
            return deleteResource("MgGroup", groupId);
        }

        /// <summary>
        /// Member objects come back as generic directory objects, so the display name, mail and UPN
        /// are read from additionalProperties; -All makes the cmdlet fetch every page.
        /// </summary>
        private List<string> getMgGroupMembers(string groupId)
        {
            // get members:
            string cmdText =
                "Get-MgGroupMember" + formatArg("GroupId", groupId) + " -All | ForEach-Object {\r\n" +
                "    [pscustomobject]@{\r\n" +
                "        Id = $_.Id\r\n" +
                "        DisplayName = $_.additionalProperties['displayName']\r\n" +
                "        Mail = $_.additionalProperties['mail']\r\n" +
                "        UserPrincipalName = $_.additionalProperties['userPrincipalName']\r\n" +
                "    }\r\n" +
                "}";
            // UserPrincipalName is projected above but is not among the properties passed to
            // getMemberIdentities.
            string[] reference_properties = new string[] { "Mail", "DisplayName", "Id" };

            return getMemberIdentities(cmdText, reference_properties);
        }

        public bool addMgGroupMember(string groupId, string member)
        {
            // Both identities go through formatIdentity with different resource keys, one for the
            // group and one for the member.
            string cmdText = "New-MgGroupMember" + formatIdentity("MgGroup", groupId) + formatIdentity("MgGroupMember", member);

            invoke(new Command(cmdText, true), false);
            return true;
        }

        public bool removeMgGroupMember(string groupId, string member)
        {
            // Removal uses the ByRef cmdlet, which removes the membership reference and leaves the
            // member object itself in place.
            string cmdText = "Remove-MgGroupMemberByRef" + formatIdentity("MgGroup", groupId) + formatIdentity("MgGroupMember", member);

            invoke(new Command(cmdText, true), false);
            return true;
        }

        // 'MgDirectoryRole' Functions

        public Record getMgDirectoryRole(string directoryRoleId)
        {
            Record mgDirectoryRole = getResource("MgDirectoryRole", directoryRoleId);
            List<string> members = getMgDirectoryRoleMembers(mgDirectoryRole.GetFirstValue("Id"));
            if (members != null)
                mgDirectoryRole.AddValues("Members", members);

            return mgDirectoryRole;
        }

        public List<Record> getMgDirectoryRoles(string filter, string maxResults)
        {
            // As with groups, each listed role costs one additional member query.
            List<Record> mgDirectoryRoles = getMgResources("MgDirectoryRole", filter, maxResults);
            foreach (Record directoryRole in mgDirectoryRoles)
            {
                List<string> members = getMgDirectoryRoleMembers(directoryRole.GetFirstValue("Id"));
                if (members != null)
                    directoryRole.AddValues("Members", members);
            }

            return mgDirectoryRoles;
        }

        /// <summary>
        /// Unlike the group projection, this one has no UserPrincipalName, so only Mail,
        /// DisplayName and Id are available.
        /// </summary>
        private List<string> getMgDirectoryRoleMembers(string directoryRoleId)
        {
            // get members:
            string cmdText =
                "Get-MgDirectoryRoleMember" + formatArg("DirectoryRoleId", directoryRoleId) + " -All | ForEach-Object {\r\n" +
                "    [pscustomobject]@{\r\n" +
                "        Id = $_.Id\r\n" +
                "        DisplayName = $_.additionalProperties['displayName']\r\n" +
                "        Mail = $_.additionalProperties['mail']\r\n" +
                "    }\r\n" +
                "}";
            string[] reference_properties = new string[] { "Mail", "DisplayName", "Id" };

            return getMemberIdentities(cmdText, reference_properties);
        }

        public bool addMgDirectoryRoleMember(string directoryRoleId, string member)
        {
            // Adding to a role uses the ByRef cmdlet, whereas group membership is added with
            // New-MgGroupMember.
            string cmdText = "New-MgDirectoryRoleMemberByRef" + formatIdentity("MgDirectoryRole", directoryRoleId) + formatIdentity("MgDirectoryRoleMember", member);

            invoke(new Command(cmdText, true), false);
            return true;
        }

        /// <summary>
        /// The member is formatted with its own MgDirectoryRoleMember-Removal key, separate from
        /// the key used by addMgDirectoryRoleMember.
        /// </summary>
        public bool removeMgDirectoryRoleMember(string identity, string member)
        {
            // https://learn.microsoft.com/en-us/graph/api/directoryrole-delete-member?view=graph-rest-1.0&tabs=http
            string cmdText = "Remove-MgDirectoryRoleMemberByRef" + formatIdentity("MgDirectoryRole", identity) + formatIdentity("MgDirectoryRoleMember-Removal", member);

            invoke(new Command(cmdText, true), false);
            return true;
        }

        public bool deleteUserRecycleBin()
        {
            // Deletes every user found in the directory's deleted items. Per-item errors are
            // silenced and confirmation is suppressed, so true is returned even if some items were
            // not removed. Every page of the Get request is processed, following its nextLink.
            string cmdText =
            "$uri = 'https://graph.microsoft.com/v1.0/directory/deletedItems/microsoft.graph.User'\r\n" +
            "while ($uri) {\r\n" +
            "    $page = Invoke-MgGraphRequest -Uri $uri -Method Get\r\n" +
            "    $page.value | ForEach-Object {\r\n" +
            "        (Remove-MgDirectoryDeletedItem -DirectoryObjectId $_.id -ErrorAction SilentlyContinue -Confirm:$false)\r\n" +
            "    }\r\n" +
            "    $uri = $page.'@odata.nextLink'\r\n" +
            "}";
            // The text is a multi-line script with a loop, so it relies on the true argument
            // making Command treat it as a script rather than a single cmdlet name.
            invoke(new Command(cmdText, true), false);
            return true;
        }

        // 'SPOSiteGroup' Functions:

        public Record getSPOSiteGroup(string site, string identity)
        {
            // First() throws InvalidOperationException when the cmdlet returns nothing; if several
            // objects come back, only the first is used.
            string cmdText = "Get-SPOSiteGroup" + formatArg("Site", site) + formatArg("Group", identity);
            ICollection<PSObject> psObjects = invoke(new Command(cmdText, true), false);
            Record spoSiteGroup = psObjectToRecord(psObjects.First(), "SPOSiteGroup");
            // formatSPOSiteGroup gets the site argument along with the record, so each record is
            // formatted with the site the caller asked for.
            formatSPOSiteGroup(spoSiteGroup, site);
            return spoSiteGroup;
        }

        public List<Record> getSPOSiteGroups(string site, string maxResults)
        {
            // maxResults is passed unchanged as the cmdlet's Limit parameter, and the same site is
            // used when formatting every record below.
            string cmdText = "Get-SPOSiteGroup" + formatArg("Site", site) + formatArg("Limit", maxResults);
            ICollection<PSObject> psObjects = invoke(new Command(cmdText, true), false);
            List<Record> records = psObjectsToRecords(psObjects, "SPOSiteGroup");
            foreach (Record record in records)
            {
                formatSPOSiteGroup(record, site);
            }
            return records;
        }
    }
}
