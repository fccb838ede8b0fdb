/*
 * Builds the PowerShell parameter text for a cmdlet from a record's fields. When the schema has an
 * entry for the cmdlet, each parameter's declared kind sets how its values are rendered; without
 * one, any word-character name becomes a plain argument. Fields rendered this way are removed from
 * the record afterwards, except identity-style ones. Confirm suppression and cmdlet defaults are
 * appended last.
 */
using Nancy;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace mideDor
{
    public partial class ExchangeSession : IDisposable
    {
        private string recordToParams(string cmdlet, Record record)
        {
            Record schemaCmdletRecord = null;
            // A cmdlet missing from the schema leaves schemaCmdletRecord null, which switches the
            // loop to the regex fallback below.
            schema.TryGetValue(cmdlet, out schemaCmdletRecord);
            Record schemaParamsRecord = null;
            if (schemaCmdletRecord != null)
            {
                schemaParamsRecord = schemaCmdletRecord["Parameters"];
            }
            String s = "";
            List<String> toRemove = new List<string>();

            foreach (string key in record)
            {
                dynamic values = record.GetValues(key);
                // Lookups and the output use the translated name, but removal uses the original
                // record key.
                String paramName = translateFieldName(cmdlet, key);
                if (cmdlet.Equals("New-MgUser") || cmdlet.Equals("Update-MgUser"))
                {
                    // For these two user cmdlets the first password value becomes a
                    // PasswordProfile hashtable. The continue skips the removal list, so the field
                    // stays in the record.
                    if (paramName.Equals("Password", StringComparison.OrdinalIgnoreCase) || paramName.Equals("NewPassword", StringComparison.OrdinalIgnoreCase))
                    {
                        s += " -PasswordProfile @{Password = " + quoteString(values[0]) + "}";
                        continue;
                    }
                }

                // Without a schema, "DisplayName" passes but "Display-Name" is skipped and left in
                // the record. With a schema, the name must be a declared parameter.
                if (schemaParamsRecord == null ? Regex.IsMatch(paramName, @"^\w+$") : schemaParamsRecord.ContainsKey(paramName))
                {
                    if (schemaParamsRecord != null)
                    {
                        var paramProperties = schemaParamsRecord[paramName];
                        if (paramProperties.isSwitch)
                        {
                            s += " -" + paramName;
                            // A switch with no value, or any first value other than "false" in any
                            // case, is emitted bare and so on. "False" gives -Name:$false.
                            if (values.Count > 0 && values[0].ToString().Equals("false", StringComparison.OrdinalIgnoreCase))
                            {
                                s += ":$false";
                            }
                        }
                        else if (paramProperties.isMV)
                        {
                            if (cmdlet.Equals("Set-MgUserLicense"))
                            {
                                // The license cmdlet builds its parameters from the whole record
                                // rather than from this field's values, once for all its fields.
                                s += s.Contains(" -AddLicenses ") ? "" : getSetMgUserLicenseParams(record);
                            }
                            else
                            {
                                // Multi-valued parameters pass all their values on, not just the
                                // first.
                                s += getMultiValuedParams(paramName, values);
                            }
                        }
                        else if (values.Count > 0)
                        {
                            if (paramProperties.isBoolean) {
                                // Only "false" maps to $false, so "no" or "0" render $true.
                                s += " -" + paramName + " " + ((values[0].ToString().Equals("false", StringComparison.OrdinalIgnoreCase)) ? "$false" : "$true");
                            }
                            else if (paramProperties.isCredential)
                            {
                                // The first value is the username and the second the password. Any
                                // other count throws BadRequest and no parameter string is
                                // returned.
                                if (values.Count != 2)
                                {
                                    throw new ExchangeException(paramName + " requires exactly two values: username and password", System.Net.HttpStatusCode.BadRequest);
                                }
                                String credValue = "(New-Object System.Management.Automation.PsCredential(";
                                credValue += quoteString(values[0]);
                                credValue += ", ";
                                credValue += "(ConvertTo-SecureString " + quoteString(values[1]) + " -AsPlainText -Force)";
                                credValue += "))";

                                s += " -" + paramName + " " + credValue;
                            }
                            else if (paramProperties.isSecureString)
                            {
                                s += " -" + paramName + " (ConvertTo-SecureString " + quoteString(values[0]) + " -AsPlainText -Force)";
                            }
                            else if (paramProperties.isBinary)
                            {
                                s += " -" + paramName + " ([System.Convert]::FromBase64String(" + quoteString(values[0]) + "))";
                            }
                            else
                            {
                                s += formatArg(paramName, values[0]);
                                // The helper receives the whole record, so it can add a further
                                // parameter after this plain argument.
                                s += getMailNicknameParamIfNecessary(cmdlet, record, paramName, values[0]);
                            }
                        }
                        else
                        {
                            // A declared, non-switch, single-valued parameter with no values is
                            // sent as $null rather than dropped.
                            s += " -" + paramName + " $null";
                        }
                    }
                    else
                    {
                        // Without a schema every value is formatted as text, and an empty field
                        // becomes an empty-string argument.
                        s += formatArg(paramName, (values.Count == 0) ? "" : values[0]);
                    }

                    // These identity-style fields stay in the record even after being rendered, so
                    // later steps can still read them.
                    if (!paramName.Equals("Identity", StringComparison.OrdinalIgnoreCase) && !paramName.Equals("Id", StringComparison.OrdinalIgnoreCase) && !paramName.Equals("DomainController", StringComparison.OrdinalIgnoreCase) && !paramName.Equals("TenantId", StringComparison.OrdinalIgnoreCase))
                    {
                        toRemove.Add(key);
                    }
                }
            }

            // Removal waits until the loop ends because the loop enumerates this same record.
            foreach (String key in toRemove)
            {
                record.Remove(key);
            }
            
            //stop the Confirm prompt if on a SwitchParameter
            s += (s.Length > 0 && schemaParamsRecord != null && schemaParamsRecord.ContainsKey("Confirm") && (schemaParamsRecord["Confirm"].isSwitch)) ? " -Confirm:$false" : "";
            // The defaults helper gets the string built so far, so it can see which parameters are
            // already present.
            s += getRequiredDefaultParamsForMgResources(s, cmdlet);

            // Each parameter carries its own leading space, so an empty string means no
            // parameters.
            return s;
        }
    }
}
