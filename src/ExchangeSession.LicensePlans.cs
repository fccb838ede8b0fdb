/*
 * Builds PowerShell literal text for license assignment from records. extractDisabledPlans runs
 * Get-MgSubscribedSku through invoke to turn a record's disabled service plan names into plan IDs.
 * It stores one hashtable string per SKU in a caller-supplied dictionary. getLicenseObjects must
 * run after that, because it looks entries up by exact SKU ID. getRemoveLicensesParam emits only
 * quoted IDs, and every value passes through quoteString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace mideDor
{
    public partial class ExchangeSession : IDisposable
    {
        /// <summary>
        /// Does nothing unless the record has a SkuId or SkuPartNumber and also DisabledPlans, so
        /// records without disabled plans leave the dictionary unchanged.
        /// </summary>
        private void extractDisabledPlans(Record record, Dictionary<string, string> result)
        {
            if (record.ContainsKey("SkuId") || record.ContainsKey("SkuPartNumber"))
            {
                if (record.ContainsKey("DisabledPlans"))
                {
                    // First try to find the sku assigned to the user.
                    string skuId = record.GetFirstValue("SkuId");

                    // Check to see if the sku is assigned by name alternatively.
                    if (skuId == null || skuId.Length == 0)
                        skuId = record.GetFirstValue("SkuPartNumber");

                    // Now get the sku service plan objects
                    string getSkuServicePlanCmd = "Get-MgSubscribedSku -All | where { ($_.SkuId -eq " + quoteString(skuId) + ") -OR ($_.SkuPartNumber -eq " + quoteString(skuId) + ") }";
                    // An entry named by part number is keyed by the SkuId of the SKU found.
                    if (skuId != record.GetFirstValue("SkuId"))
                        skuId = this.invoke(new Command("(" + getSkuServicePlanCmd + ").SkuId", true), false).FirstOrDefault()?.ToString() ?? skuId;
                    // For plan names "A" and "B", this yields "(" + quoteString("A") + ", " +
                    // quoteString("B") + ")".
                    string disabledPlansClause = getInClauseForValues(record.GetValues("DisabledPlans"));
                    // Keeps only the service plans of the matched SKU whose names appear in the
                    // record; names with no match are silently dropped.
                    Command servicePlansCommand = new Command("(" + getSkuServicePlanCmd + ").ServicePlans | where ServicePlanName -in (" + disabledPlansClause + ")", true);
                    ICollection<PSObject> servicePlansOutput = this.invoke(servicePlansCommand, false);
                    List<Record> servicePlans = this.psObjectsToRecords(servicePlansOutput, "ServicePlans");

                    // Build a license object for the SKU with its disabled service plans.
                    string disabledServicePlans = "@(";
                    // Joins the plan IDs with commas; when no plan matched, the result is "@()".
                    for (int i = 0; i < servicePlans.Count; i++)
                    {
                        if (i > 0)
                            disabledServicePlans += ", ";
                        disabledServicePlans += quoteString(servicePlans[i].GetFirstValue("ServicePlanId"));
                    }
                    disabledServicePlans += ")";

                    // The line breaks separate the hashtable entries, standing in for semicolons.
                    string skuObject = "@{SkuId = " + quoteString(skuId) + "\r\nDisabledPlans = " + disabledServicePlans + "\r\n}";
                    // Dictionary.Add throws if two records resolve to the same SKU ID.
                    result.Add(skuId, skuObject);
                }
            }
        }

        /// <summary>
        /// Works with any value exposing Count and an indexer; an empty collection gives "()".
        /// </summary>
        private string getInClauseForValues(dynamic values)
        {
            string result = "(";
            for (int i = 0; i < values.Count; ++i)
            {
                if (i > 0)
                    result += ", ";
                result += quoteString(values[i]);
            }

            return result + ")";
        }

        private string getLicenseObjects(List<string> skuIds, Dictionary<string, string> disabledPlans)
        {
            string licenseObjects = "@(";
            for (int i = 0; i < skuIds.Count; ++i)
            {
                if (i > 0)
                    licenseObjects += ", ";
                string skuObject;
                // The lookup uses the dictionary's default case-sensitive comparer, so IDs must
                // match exactly as stored.
                if (disabledPlans.TryGetValue(skuIds[i], out skuObject))
                    licenseObjects += skuObject;
                else
                    licenseObjects += "@{SkuId = " + quoteString(skuIds[i]) + "}";
            }

            licenseObjects += ")";

            return licenseObjects;
        }

        /// <summary>
        /// Produces a plain array of quoted SKU IDs, with no hashtables.
        /// </summary>
        private string getRemoveLicensesParam(List<string> skuIds)
        {
            string plans = "@(";
            for (int i = 0; i < skuIds.Count; ++i)
            {
                if (i > 0)
                    plans += ", ";

                plans += this.quoteString(skuIds[i]);
            }

            return plans + ")";
        }
    }
}
