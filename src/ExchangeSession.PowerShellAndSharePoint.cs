/*
 * Runs Exchange, Microsoft Graph and SharePoint Online PowerShell commands through a runspace
 * pipeline, and builds the command text and helper functions those commands depend on. Every
 * public SharePoint operation assembles a command string from quoted arguments and passes it to
 * invoke. invoke retries transient failures and turns connection-level failures into an
 * HttpStatusCode.Gone ExchangeException. The script functions added by defineMgIdentityHelpers and
 * defineSchemaHelpers must already be defined in the runspace before any command text from
 * formatIdentity or the schema lookup calls them. pipelineInvoke locks on the session, so only one
 * pipeline runs at a time per session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace mideDor
{
	public partial class ExchangeSession : IDisposable
	{
		#region Connection Management and Reset

		/// <summary>
		/// Tries up to MAX_RETRIES times on a fresh getRunspace() result, sleeping RETRY_INTERVAL
		/// between retryable failures and stopping at the first failure that is not retryable.
		/// </summary>
		private ICollection<PSObject> invoke(ICollection<Command> EMSCommands, bool ignoreErrors = false)
		{
			Exception exception = null;
			int i;
			for (i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					return this.invoke(this.getRunspace(), EMSCommands, ignoreErrors);
				}
				catch (Exception e)
				{
					Logger.error(e.ToString());
					exception = e;
					if (isRetryableException(e, EMSCommands))
					{
						Logger.info("Retrying...");
						System.Threading.Thread.Sleep(ExchangeSession.RETRY_INTERVAL);
						continue;
					}
					break;
				}
			}

			// A transport or runspace-state failure, or using up every retry, is reported as
			// HttpStatusCode.Gone so the caller can rebuild the connection. Any other failure is
			// rethrown unchanged.
			if (isRequiresResetException(exception) || i >= MAX_RETRIES)
			{
				Logger.info("Resetting Connection...");
				throw new ExchangeException("Connect reset", exception, HttpStatusCode.Gone);
			}
			throw exception;
		}

		/// <summary>
		/// Only the first command in the batch decides the special case. List.Find returns null
		/// when nothing matches, and string.Contains is ordinal and case-sensitive, so list entries
		/// only match the lowercased message if they are written in lowercase.
		/// </summary>
		private bool isRetryableException (Exception e, ICollection<Command> EMSCommands)
		{
			string msg = e.Message.ToLowerInvariant();
			string cmd = EMSCommands.ElementAt(0).CommandText.ToLowerInvariant();

			// An error naming the system attendant is retried only when the command deals with
			// mailbox regional configuration.
			return (msg.Contains ("microsoft system attendant") && cmd.Contains ("mailboxregionalconfiguration")) ||
				ExchangeSession.retryErrorMessages.Find (value => msg.Contains (value)) != null;
		}

		/// <summary>
		/// A failure counts as needing a reset if it is a remoting transport error, an invalid
		/// runspace state, or a message containing any entry of resetErrorMessages.
		/// </summary>
		private bool isRequiresResetException(Exception e)
		{
			string msg = e.Message.ToLowerInvariant();
			return e is System.Management.Automation.Remoting.PSRemotingTransportException ||
				e is InvalidRunspaceStateException ||
                ExchangeSession.resetErrorMessages.Find(value => msg.Contains(value)) != null;
		}

		private ICollection<PSObject> invoke(Command EMSCommand, bool ignoreErrors = false)
		{
			return invoke(new List<Command>(1) { EMSCommand }, ignoreErrors);
		}

        /// <summary>
        /// Every command is added to one pipeline, so they run chained together. The using
        /// declaration disposes the pipeline once the results are returned or an exception leaves
        /// the method.
        /// </summary>
        private ICollection<PSObject> invoke(Runspace r, ICollection<Command> EMSCommands, bool ignoreErrors = false)
        {
            using Pipeline pipeline = r.CreatePipeline();
			foreach (Command cmd in EMSCommands)
			{
				Logger.info(cmd.CommandText);

				pipeline.Commands.Add (cmd);
			}

            return pipelineInvoke(pipeline, ignoreErrors);
        }

        private ICollection<PSObject> invoke(Runspace r, Command EMSCommand, bool ignoreErrors = false)
        {
            return invoke(r, new List<Command>(1) { EMSCommand }, ignoreErrors);
        }

        #endregion

        #region PowerShell Helpers

        private ICollection<PSObject> pipelineInvoke(Pipeline pipeline, bool ignoreErrors)
		{
			// Locking on the session object serializes pipeline invocation for everyone who shares
			// this session.
			lock (this)
			{
				ICollection<PSObject> results = pipeline.Invoke();

				// Non-terminating errors do not make Invoke throw, so they are read here. When
				// ignoreErrors is true, the results are returned even if errors were reported.
				if (!ignoreErrors && pipeline.Error != null && pipeline.Error.Count > 0)
				{
                    string errors = "";
                    // Reads exactly as many items as were counted up front and joins them with no
                    // separator.
                    for (int count = pipeline.Error.Count; count > 0; count--)
                    {
                        object error = pipeline.Error.Read();
                        errors += error.ToString();
                    }
                    // Text such as "NotFound", "Not Found" or "cannot be found" maps to 404. All
                    // other errors map to 500.
                    throw new ExchangeException(errors, Regex.IsMatch(errors, "(Not ?Found)|(cannot be found)|(couldn't be found)") ? HttpStatusCode.NotFound : HttpStatusCode.InternalServerError);
				}
				return results;
			}
		}

		/// <summary>
		/// Builds a PowerShell single-quoted literal. PowerShell also treats the typographic single
		/// quotes as quote characters, so each one is doubled too, keeping its own glyph. For
		/// example, O'Brien becomes 'O''Brien'.
		/// </summary>
		private string quoteString(string s)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length + 2);
			sb.Append('\'');
			foreach (char c in s)
			{
				sb.Append(c);
				if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
				{
					sb.Append(c);
				}
			}
			sb.Append('\'');
			return sb.ToString();
		}

		private string formatArg(string name, string value)
		{
			// A null value drops the parameter entirely, which lets optional fields be appended
			// unconditionally. An empty string still produces -name ''.
			return value == null ? "" : " -" + name + " " + quoteString(value);
		}

		// Applies heuristic to determine argument with which to pass the given value:
		//  when resourceName is Mgxxx (MgUser, MgGroup, etc...) and then value is a GUID, IdParameter name is xxid and identity used is as is
		//  when resourceName is MgUser and value is not a guid, try to resolved and pass user object id as UserId
		//  when resourceName is MgGroup and value is not a guid, try to resolved and pass group object id as GroupId		
		//  when resourceName is MgGroupMember and value is not a guid, try to resolved and pass user or group object id as DirectoryObjectId
		//  when resourceName is MgDirectoryRole and value is not a guid, try to resolved and pass direcotryrole object id as DirectoryRoleId
		//  when resourceName is MgDirectoryRoleMember and value is not a guid, try to resolved and pass direcotryrole/userid object id as OdataId
		private string formatIdentity(string resourceName, string value)
		{
			string name = "Identity";
			string resultValue = value;
			if (resourceName.StartsWith("Mg"))
			{
				// The value must not be null on this path, because Regex.IsMatch throws on null.
				// The GUID check ignores case and requires the 8-4-4-4-12 hex layout.
				bool isGuid = Regex.IsMatch(value, "^[a-f0-9]{8}-([a-f0-9]{4}-){3}[a-f0-9]{12}$", RegexOptions.IgnoreCase);

				if (resourceName.StartsWith("MgUser"))
				{
					if (isGuid)
					{
						name = "UserId";
					}
					else
					{
						// A non-GUID value becomes a subexpression, so the name is resolved inside
						// PowerShell at run time by the helper functions defined in
						// defineMgIdentityHelpers. For example, "ann" gives " -UserId
						// (Get-MgUser-UserId 'ann')".
						return " -UserId (Get-MgUser-UserId " + quoteString(value) +")";
					}
				}
				else if (resourceName.Equals("MgGroup"))
				{
					if (isGuid)
					{
						name = "GroupId";
					}
					else
					{
						return " -GroupId (Get-MgGroup-GroupId " + quoteString(value) + ")";
					}
				}
				else if (resourceName.Equals("MgGroupMember"))
				{
					if (isGuid)
					{
						name = "DirectoryObjectId";
					}
					else
					{
						return " -DirectoryObjectId (Get-MgGroupMember-UserId " + quoteString(value) + ")";
					}
				}
				else if (resourceName.Equals("MgDirectoryRole"))
				{
					if (isGuid)
					{
						name = "DirectoryRoleId";
					}
					else
					{
						return " -DirectoryRoleId (Get-MgDirectoryRole-DirectoryRoleId " + quoteString(value) + ")";
					}
				}
				else if (resourceName.Equals("MgDirectoryRoleMember"))
				{
					if (isGuid)
					{
						// Role membership takes a directory object URL rather than a bare id, so a
						// GUID is wrapped into the Graph v1.0 directoryObjects address before
						// quoting.
						return " -OdataId " + quoteString("https://graph.microsoft.com/v1.0/directoryObjects/" + value);
					}
					else
					{
						return " -OdataId (Get-MgDirectoryRoleMember-UserODataId " + quoteString(value) + ")";
					}
				}
				else if (resourceName.Equals("MgDirectoryRoleMember-Removal"))
				{
					if (isGuid)
					{
						name = "DirectoryObjectId";
					}
					else
					{
						return " -DirectoryObjectId (Get-MgDirectoryRoleMember-UserId " + quoteString(value) + ")";
					}
				}
			}
			// Resource names that do not start with "Mg", such as "SPOSiteGroup", fall through to
			// a plain " -Identity '<value>'".
			return formatArg(name, resultValue);
		}

        /// <summary>
        /// Each Command is created with isScript set to true, so its text is run as a script that
        /// defines a function in the runspace. PowerShell resolves function names when they are
        /// called, so a helper can call another helper that is defined later in this list.
        /// </summary>
        private void defineMgIdentityHelpers(ICollection<Command> cmds)
        {
			// When recipient lookup is disabled, the fallback always yields $null, so a search
			// with zero or several matches resolves to nothing.
			if ( this.recipientLookupDisabled ) {
				cmds.Add(new Command(
@"Function Get-Recipient-ObjectId($identity) {
	return $null
}", true));
			} else {
				cmds.Add(new Command(
@"Function Get-Recipient-ObjectId($identity) {
	$id = Get-Recipient -Identity $identity -ErrorAction Stop
	return $id.ExternalDirectoryObjectId
}", true));
			}
			cmds.Add(new Command(
@"Function Get-MgDirectoryRole-DirectoryRoleId($identity) {
	$id = Get-MgDirectoryRole -Filter ""DisplayName eq '$identity'"" -ErrorAction Stop
	return $id.Id
}", true));
			cmds.Add(new Command(
@"Function Get-MgDirectoryRoleMember-UserODataId($identity) {
    $id = Get-MgUser-UserId $identity
    if ( $id -eq $null) {
        $id = Get-MgDirectoryRole-DirectoryRoleId $identity
    }
    return ""https://graph.microsoft.com/v1.0/directoryObjects/"" + $id
}", true));
            // Tries a user first and falls back to a directory role found by display name.
            cmds.Add(new Command(
@"Function Get-MgDirectoryRoleMember-UserId($identity) {
    $id = Get-MgUser-UserId $identity
    if ( $id -eq $null) {
        return Get-MgDirectoryRole-DirectoryRoleId $identity
    } else {
        return $id
    }
}", true));
			// search for a single user matching the provided identity trying progressively wider search parameters. 
			// The value $null is returned in case no user is found matching the identity or for multiple users
			cmds.Add(new Command(
@"Function Get-MgUser-UserId($identity) {
	$id = Get-MgUser -Search ('""DisplayName:{0}"" OR ""Mail:{0}"" OR ""UserPrincipalName:{0}""' -f $identity) -ConsistencyLevel ""eventual""
	if ( $id -eq $null -or $id -is [system.array]){
		return Get-Recipient-ObjectId $identity
	} else {
		return $id.Id
	}
}", true));
			// Searches only display name and mail, and falls back to recipient lookup when there
			// are zero or several matches.
			cmds.Add(new Command(
@"Function Get-MgGroup-GroupId($identity) {
	$id = Get-MgGroup -Search ('""DisplayName:{0}"" OR ""Mail:{0}""' -f $identity)
	if ( $id -eq $null -or $id -is [system.array]) {
		return Get-Recipient-ObjectId $identity
	} else {
		return $id.Id
	}
}", true));
			cmds.Add(new Command(
@"Function Get-MgGroupMember-UserId($identity) {
	$id = Get-MgUser-UserId $identity
	if ( $id -eq $null) {
		return Get-MgGroup-GroupId $identity
	} else {
		return $id
	}
}", true));
			// Serializes every public property of each listed type one level deep. -ErrorAction
			// Ignore keeps a type that is not loaded from failing the batch.
			foreach (string type in ExchangeSession.deepTypes) 
			{
				cmds.Add(new Command("Update-TypeData -TypeName " + type + 
					" -SerializationMethod AllPublicProperties -SerializationDepth 1 -ErrorAction Ignore", true));
            }
		}

		#endregion

		#region mideDor Schema Helpers

		/// <summary>
		/// Defines both schema functions. The generic one hands commands from the Exchange module
		/// over to Get-EvveBexCommandSchemaExchange.
		/// </summary>
		private void defineSchemaHelpers(ICollection<Command> cmds)
		{
			this.setGetEvveBexCommandSchema(cmds);
			this.setGetEvveBexCommandSchemaExchange(cmds);
		}

		private void setGetEvveBexCommandSchema(ICollection<Command> cmds)
		{
			// The result is JSON of a Name and a map of parameter flags. Nullable booleans count
			// as boolean, and Byte[] is never multi-valued. Array, List and Collection types are
			// multi-valued, and so is an EmailAddresses parameter typed as Object. An unknown
			// command returns $null.
			cmds.Add(new Command(
@"Function Get-EvveBexCommandSchema($name)
{
	$cmdinfo = Get-Command -ErrorAction SilentlyContinue $name
	if ( $cmdinfo -eq $null) {
		return $null
	} elseif ( $cmdinfo.Module -eq $evvebexExchangeModule) {
        return Get-EvveBexCommandSchemaExchange $name
    } else {
		$params = @{}
        foreach ($param in $cmdinfo.Parameters.Keys) {
			$value = $cmdinfo.Parameters.Item($param)
            $paramType = $value.ParameterType
			$isBinary = $paramType.Name -eq 'Byte[]'
			$isBoolean = ($paramType.Name -eq 'Boolean') -or ($paramType.UnderlyingSystemType.ToString() -eq 'System.Nullable`1[System.Boolean]')
			$isCredential = $paramType.Name -eq 'PSCredential'
			$isSecureString = $paramType.Name -eq 'SecureString'
			$isMV = (-not $isBinary) -and($paramType.IsArray -or($paramType.Name -match 'List|Collection'))
            if ($param -eq 'EmailAddresses' -and($paramType.Name -match 'Object')) { 
                $isMV = $true;
            }
            $isSwitch = $value.SwitchParameter
			$params.Add($param, (New-Object -TypeName PSObject -Prop @{
                'Name' = $param; 'isSwitch' = $isSwitch;
                'isBoolean' = $isBoolean; 'isMV' = $isMV; 'isCredential' = $isCredential; 'isBinary' = $isBinary; 'isSecureString' = $isSecureString;}))
		}
            return (@{ 'Name' = $cmdinfo.Name; 'Parameters' = $params} | ConvertTo-Json)
	}
}", true));
		}
        #endregion

        public Record createSPOSiteGroup(Record request)
        {
            // Callers may send Name instead of Group. Name is moved to Group only when Group is
            // absent.
            if (request.ContainsKey("Name") && !request.ContainsKey("Group"))
            {
                request["Group"] = request["Name"];
                request.Remove("Name");
            }
            // The copy is taken before recordToParams receives the request, so the later Site,
            // Group and Owner values come from the request as it stood here.
            Record restOfRequest = request.Copy();

            Record siteGroup = null;

            String NewSiteGroupArgs = this.recordToParams("New-SPOSiteGroup", request);
            // First() throws if the cmdlet returns no objects.
            siteGroup = psObjectToRecord(invoke(new Command(addDC("New-SPOSiteGroup" + NewSiteGroupArgs), true)).First(), "SPOSiteGroup");

            // The owner is applied in a second Set-SPOSiteGroup call, and its output replaces the
            // record from the create step.
            if (!String.IsNullOrEmpty(request.GetFirstValue("Owner")))
            {
                string SetSPOSiteGroupCommandText = "Set-SPOSiteGroup"
                    + this.formatArg("Site", restOfRequest.GetFirstValue("Site"))
                    + this.formatIdentity("SPOSiteGroup", restOfRequest.GetFirstValue("Group"))
                    + this.formatArg("Owner", restOfRequest.GetFirstValue("Owner"));
                siteGroup = psObjectToRecord(invoke(new Command(SetSPOSiteGroupCommandText, true)).First(), "SPOSiteGroup");

            }
            formatSPOSiteGroup(siteGroup, restOfRequest.GetFirstValue("Site"));
            return siteGroup;
        }

        public Record updateSPOSiteGroup(Record request)
        {
            Record restOfRequest = request.Copy();
            Record siteGroup = null;

            String SiteGroupArgs = this.recordToParams("Set-SPOSiteGroup", request);
            siteGroup = psObjectToRecord(invoke(new Command(addDC("Set-SPOSiteGroup" + SiteGroupArgs), true)).First(), "SPOSiteGroup");

            formatSPOSiteGroup(siteGroup, restOfRequest.GetFirstValue("Site"));
            return siteGroup;
        }

        public bool deleteSPOSiteGroup(string site, string identity)
        {

            // Site and identity are passed as given, with no formatIdentity lookup.
            string RemoveSPOSiteGroupCommandText = "Remove-SPOSiteGroup"
                + this.formatArg("Site", site)
                + this.formatArg("Identity", identity);

            invoke(new Command(RemoveSPOSiteGroupCommandText, true));
            return true;
        }

        public bool addSPOSiteGroupMember(string site, string identity, string member)
        {
            string AddSPOSiteGroupMemberCommandText = "Add-SPOUser"
                + this.formatArg("Site", site)
                + this.formatArg("Group", identity)
                + this.formatArg("LoginName", member);

            invoke(new Command(AddSPOSiteGroupMemberCommandText, true));
            return true;
        }

        public bool removeSPOSiteGroupMember(string site, string identity, string member)
        {
            string RemoveSPOSiteGroupMemberCommandText = "Remove-SPOUser"
                + this.formatArg("Site", site);

            // identity must not be null here. "*" leaves out -Group, so the user is removed by
            // login name at the site level instead of from one group.
            if (identity.Equals("*")) {
				RemoveSPOSiteGroupMemberCommandText = RemoveSPOSiteGroupMemberCommandText
					+ this.formatArg("LoginName", member);
            }
            else
            {
                RemoveSPOSiteGroupMemberCommandText = RemoveSPOSiteGroupMemberCommandText
                    + this.formatArg("LoginName", member)
                    + this.formatArg("Group", identity);
            }
            
            invoke(new Command(RemoveSPOSiteGroupMemberCommandText, true));
            return true;
        }
        #region Helpers 
        //renames the site group fields and sets its identity and site
        private void formatSPOSiteGroup(Record record, string site)
        {
            record.RenameField("LoginName", "Name");
            record.RenameField("OwnerLoginName", "Owner");
            record.RenameField("Roles", "PermissionLevels");

            // Runs after the renames, so Identity receives the original LoginName value.
            record["Identity"] = record["Name"];
            record["Site"] = site;
        }

        /// <summary>
        /// Returns null when the command or the reading of its results throws, and an empty list
        /// when there are no members, so callers can tell a failure from an empty group.
        /// </summary>
        private List<string> getMemberIdentities(string cmd, string[] identityProperties)
        {
            try
            {
                ICollection<PSObject> members = this.invoke(new Command(cmd, true));

                List<string> ids = new List<string>();

                foreach (PSObject obj in members)
                {
                    string id = null;

                    // Properties are tried in the given order, and the first non-null value wins.
                    // A member with none of them is logged and skipped.
                    foreach (String property in identityProperties)
                    {
                        id = obj.Properties[property]?.Value?.ToString();

                        if (id != null)
                        {
                            break;
                        }
                    }

                    if (id != null)
                    {
                        ids.Add(id);
                    }
                    else
                    {
                        Logger.error("Unable to determine identity to return for member:" + this.recordToJson(this.psSubObjectToRecord(obj)));
                    }
                }
                return ids;
            } catch (Exception e)
            {
                Logger.error(e.ToString());
            }

            return null;
        }

        #endregion


    }
}
