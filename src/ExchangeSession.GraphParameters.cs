/*
 * Maps generic user field names onto the property names used by New-MgUser and Update-MgUser, and
 * builds the parameter text for a license assignment from a record. Each AddLicenses or
 * RemoveLicenses value is either kept as a SKU id GUID or resolved from a SKU part number through
 * one Get-MgSubscribedSku pipeline run in the session. LicenseOptions entries fill a
 * case-insensitive map of disabled plans, which is then handed to the add-license builder.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Nancy.Json;


namespace mideDor
{
    public partial class ExchangeSession : IDisposable
    {
        //----------------------------------------------
        //
        // Microsoft Graph
        // 
        //----------------------------------------------

        private string translateFieldName(string cmdlet, string fieldName)
        {
            // Only these two cmdlets are renamed, matched case-sensitively; for any other cmdlet
            // or unlisted field the name comes back unchanged, so "firstname" on New-MgUser
            // becomes "GivenName".
            if (cmdlet.Equals("New-MgUser") || cmdlet.Equals("Update-MgUser"))
            {
                if (fieldName.Equals("FirstName", StringComparison.OrdinalIgnoreCase)) return "GivenName";
                else if (fieldName.Equals("LastName", StringComparison.OrdinalIgnoreCase)) return "Surname";
                else if (fieldName.Equals("Fax", StringComparison.OrdinalIgnoreCase)) return "FaxNumber";
                else if (fieldName.Equals("Office", StringComparison.OrdinalIgnoreCase)) return "OfficeLocation";
                else if (fieldName.Equals("NewUserPrincipalName", StringComparison.OrdinalIgnoreCase)) return "UserPrincipalName";
            }
            return fieldName;
        }

        private string getSetMgUserLicenseParams(Record record)
        {
            List<string> mgLicenses = new List<string>();
            List<string> mgLicensesToRemove = new List<string>();
            // Keys compare case-insensitively, so plan entries differing only in letter case share
            // one slot.
            Dictionary<string, string> disabledPlans = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            // Keys other than the three license keys are ignored.
            foreach (string key in record)
            {
                var values = record.GetValues(key);
                if (key.Equals("AddLicenses", StringComparison.OrdinalIgnoreCase))
                {
                    mgLicenses = getLicenseSkuIds(values);
                }
                else if (key.Equals("RemoveLicenses", StringComparison.OrdinalIgnoreCase))
                {
                    mgLicensesToRemove = getLicenseSkuIds(values);
                }
                else if (key.Equals("LicenseOptions", StringComparison.OrdinalIgnoreCase))
                {
                    getDisabledLicensePlans(values, disabledPlans);
                }
            }

            // Both parameters are always emitted, built from empty lists when their keys are
            // absent.
            return $" -AddLicenses  {getLicenseObjects(mgLicenses, disabledPlans)} -RemoveLicenses {getRemoveLicensesParam(mgLicensesToRemove)}";
        }

        private List<string> getLicenseSkuIds(dynamic values)
        {
            List<string> skuIds = new List<string>();
            // Part numbers are OR-joined into one filter, so values "A" and "B" give where
            // {($_.SkuPartNumber -eq A) -or ($_.SkuPartNumber -eq B)} with each name quoted, and
            // one call resolves them all.
            string getSubscribedSkuCmd = "Get-MgSubscribedSku -All | where {";
            bool first = true;
            foreach (string item in values)
            {
                // Matches the 8-4-4-4-12 hex layout of a GUID in either letter case.
                if (Regex.IsMatch(item, @"^[a-f0-9]{8}-([a-f0-9]{4}-){3}[a-f0-9]{12}$", RegexOptions.IgnoreCase))
                {
                    skuIds.Add(item);
                }
                else
                {
                    if (first)
                    {
                        getSubscribedSkuCmd += $"($_.SkuPartNumber -eq {quoteString(item)})";
                        first = false;
                    }
                    else
                    {
                        getSubscribedSkuCmd += $" -or ($_.SkuPartNumber -eq {quoteString(item)})";
                    }
                }
            }
            getSubscribedSkuCmd += "}";
            // Passed as a script command so the pipeline and where block are parsed rather than
            // treated as a cmdlet name.
            ICollection<PSObject> results = invoke(new Command(getSubscribedSkuCmd, true), false);
            foreach (var item in psObjectsToRecords(results, "MgSubscribedSku"))
            {
                // Ids already supplied directly are not added again, so a SKU named both ways
                // appears once.
                if (!skuIds.Contains(item["SkuId"])) skuIds.Add(item["SkuId"]);
            }
            return skuIds;
        }


        private void getDisabledLicensePlans(dynamic values, Dictionary<string, string> disabledPlans)
        {
            // LicenseOptions may hold a list of records or a single record; any other shape adds
            // nothing.
            if (values is System.Collections.IList)
            {
                foreach (var item in values)
                {
                    Record entry = (Record)item;
                    extractDisabledPlans(entry, disabledPlans);
                }
            }
            else if (values is Record)
            {
                extractDisabledPlans(values, disabledPlans);
            }
        }
        
    }
}
