/*
 * Wraps one PowerShell runspace that runs Exchange, Microsoft Graph and SharePoint Online cmdlets
 * and turns their output into Record dictionaries. The prefix of the server string picks the mode:
 * EX2K7: loads the Exchange 2007 snap-in in this process, MSOL: connects to Graph and Exchange
 * Online, MSOL-NOEX: connects to Graph without Exchange, and anything else opens a remote
 * on-premises Exchange session. The constructor validates the parameters, checks a Windows logon
 * for Exchange 2007 and loads the cmdlet schema. getRunspace creates the runspace lazily and
 * initializes it once; resetCurrentRunspace and destroyCurrentRunspace undo those two steps. The
 * read helpers build Get- commands from ResourceDescriptor entries and merge the output of
 * secondary getters into one Record.
 */
namespace mideDor
{
    using Microsoft.Win32;
    using Nancy.Json;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.ActiveDirectory;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Security.Principal;

    public partial class ExchangeSession : IDisposable
    {
        /// <summary>
        /// Number of Graph runspaces this process currently holds. It is read and changed only
        /// under mgCounterGate, because createRunspace uses the value 0 to choose an in-process
        /// runspace.
        /// </summary>
        static long mgCounter = 0;
        static readonly object mgCounterGate = new object();
        /// <summary>
        /// A runspace can exist while runspaceInitialized is false, either just after
        /// createRunspace or after resetCurrentRunspace. getRunspace then re-runs initRunspace on
        /// the same runspace.
        /// </summary>
        Runspace runspace;
        bool runspaceInitialized;
        /// <summary>
        /// Maps the Name entry of each schema record, compared case-insensitively, to that record.
        /// getResource and getResources look up "Get-" plus a secondary resource name here to
        /// decide whether that getter can run in this mode.
        /// </summary>
        Dictionary<string, Record> schema;
        /// <summary>
        /// Tick count from DateTime.Now, set in the constructor and whenever getRunspace has to
        /// build or initialize the runspace.
        /// </summary>
        public long lastUsed;

        string server;
        string username;
        string password;
        string dc;
        string appId;
        string certThumbprint;
        string org;
        string tenantId;

        bool ex2k7;
        bool mg;
        bool spol;
        bool noex;

        public static readonly long ONEHOURTICKS = TimeSpan.TicksPerHour;
        public static readonly string EX2K7_PREFIX = "EX2K7:";
        public static readonly string MSOL_PREFIX = "MSOL:";
        public static readonly string MSOL_NOEX_PREFIX = "MSOL-NOEX:";
        public static readonly int MAX_RETRIES = 50;
        public static readonly int RETRY_INTERVAL = 6000;
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE that the static constructor reads for extra retry
        /// and reset phrases.
        /// </summary>
        public static readonly string CUSTOM_ERRORS_KEY = @"Software\Northwind Labs\ExchangeAgent\CustomErrors";

        /// <summary>
        /// Every cmdlet whose schema could be loaded. loadSchema filters this list by mode, so only
        /// some of these are requested for a given session.
        /// </summary>
        static readonly string[] cmdlets = new string[] {
            // Mailbox
            "New-Mailbox", "Enable-Mailbox", "Set-Mailbox", "Set-User", "Set-CASMailbox", "Set-MailboxRegionalConfiguration",

            // Group
            "New-DistributionGroup", "Set-DistributionGroup", "Enable-DistributionGroup", "Set-Group",
            
            // MailUser
            "Enable-MailUser", "New-MailUser", "Set-MailUser",

            // MailContact
            "New-MailContact", "Enable-MailContact", "Set-MailContact", "Set-Contact",

            // MoveRequest
            "New-MoveRequest", "Set-MoveRequest", "Get-MoveRequest",

            // MgUser
            "New-MgUser", "Update-MgUser", "Get-MgUser",

            // MgGroup
            "New-MgGroup", "Update-MgGroup", "Get-MgGroup",

            // MgUserLicense
            "Set-MgUserLicense", "Get-MgUserLicenseDetail",
            
            // MgPasswordMethod
            "Get-MgUserAuthenticationPasswordMethod", 
            
            // MgSku
            "Get-MgSubscribedSku",

            // Purge
            "Remove-MgDirectoryDeletedItem",

            // SharePoint Online
            "Add-SPOUser", "Get-SPOExternalUser", "Get-SPOSiteGroup", "New-SPOSiteGroup", "Get-SPOUser", "Remove-SPOExternalUser",
            "Remove-SPOSiteGroup", "Remove-SPOUser", "Set-SPOSiteGroup", "Set-SPOUser",

            // Misc
            "Set-UserPhoto",
        };

        static readonly string[] deepTypes = new string[]
        {
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphAuthentication1",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphAuthorizationInfo",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphCalendar1",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphEmployeeOrgData",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphMailboxSettings1",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphDirectoryObject",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphPasswordProfile",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphProfilePhoto",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphIdentitySet",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphUser",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphList1",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphItemReference",
            "Microsoft.Graph.PowerShell.Models.MicrosoftGraphLocaleInfo",
        };

        /// <summary>
        /// Case-insensitive lookup from resource name to descriptor, filled from resourceList, so
        /// "mailbox" finds the Mailbox entry.
        /// </summary>
        protected static Dictionary<string, ResourceDescriptor> resources = new Dictionary<string, ResourceDescriptor>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// For example, Mailbox is read through Get-Recipient with RecipientType UserMailbox, then
        /// through Get-Mailbox, then through Get-CASMailbox and Get-MailboxRegionalConfiguration
        /// when those are in the schema.
        /// </summary>
        static ResourceDescriptor[] resourceList = new ResourceDescriptor[]
        {
            new ResourceDescriptor("Mailbox", "UserMailbox", new string[]{ "User", "CASMailbox", "MailboxRegionalConfiguration", "UserPhoto" }, new string[]{ "CASMailbox", "MailboxRegionalConfiguration" }),
            new ResourceDescriptor("DistributionGroup", "MailUniversalDistributionGroup,MailUniversalSecurityGroup,MailNonUniversalGroup", new string[]{ "Group" }, null),
            new ResourceDescriptor("DistributionGroupMember", null, null, null),
            new ResourceDescriptor("MailContact", "MailContact", new string[]{ "Contact" }, null),
            new ResourceDescriptor("MailUser", "MailUser", new string[]{ "User" }, null),
            new ResourceDescriptor("MoveRequest", null, null, null),
            new ResourceDescriptor("MgUser", null, new string[]{ "MgUserLicense" }, null),
            new ResourceDescriptor("MgGroup", null, null, null),
            new ResourceDescriptor("MgDirectoryRole", null, null, null),
            new ResourceDescriptor("SPOSiteGroup", null, null, null)
        };

        /// <summary>
        /// Phrases found in error messages. Entries added from the registry are lowercased; the
        /// built-in entries are stored as written.
        /// </summary>
        static List<string> retryErrorMessages = new List<string>();
        static List<string> resetErrorMessages = new List<string>();

        static ExchangeSession()
        {
            // Retry whole command, doesn't require re-initializing the whole runspace
            retryErrorMessages.Add("fail to create runspace because you have exceeded your budget to create runspace. please wait");

            // Reset - runspace is probably dead
            resetErrorMessages.Add("http error (12152)");
            resetErrorMessages.Add("about_remote_troubleshooting");
            resetErrorMessages.Add("promptforcredential");
            resetErrorMessages.Add("an error caused a change in the current set of domain controllers");
            resetErrorMessages.Add("is not available for use at the moment. Please try again.");
            resetErrorMessages.Add("shell was not found on the server");
            resetErrorMessages.Add("is not recognized as the name of a cmdlet");
            resetErrorMessages.Add("change the connection string and try the request again");

            // Indexer assignment is used here, so a later descriptor with the same name would
            // replace an earlier one instead of throwing.
            foreach (ResourceDescriptor resource in resourceList)
            {
                resources[resource.resourceName] = resource;
            }

            // Additional error messages could be defined in CUSTOM_ERRORS_KEY under HKEY_LOCAL_MACHINE

            try
            {
                // OpenSubKey returns null when the key does not exist, which leaves only the
                // built-in phrases.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CUSTOM_ERRORS_KEY))
                {
                    if (key != null)
                    {
                        var retryErrorMessagesValue = key.GetValue("retry");
                        // Only multi-string values arrive as string[]; values of any other type
                        // are ignored.
                        if (retryErrorMessagesValue is string[])
                        {
                            string[] customRetryErrorMessages = retryErrorMessagesValue as string[];
                            for (int i = 0; i < customRetryErrorMessages.Length; i++)
                            {
                                // Empty strings are skipped so that no blank phrase enters the
                                // lists.
                                if (customRetryErrorMessages[i].Length > 0)
                                {
                                    retryErrorMessages.Add(customRetryErrorMessages[i].ToLowerInvariant());
                                }
                            }
                        }

                        var resetErrorMessagesValue = key.GetValue("reset");
                        if (resetErrorMessagesValue is string[])
                        {
                            string[] customResetErrorMessages = resetErrorMessagesValue as string[];
                            for (int i = 0; i < customResetErrorMessages.Length; i++)
                            {
                                if (customResetErrorMessages[i].Length > 0)
                                {
                                    resetErrorMessages.Add(customResetErrorMessages[i].ToLowerInvariant());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Cannot detect custom error messages - ignore 
            }
        }

        /// <summary>
        /// Default Newtonsoft serializer, used for schema entries, JSON filters and record output.
        /// </summary>
        readonly JsonSerializer jsonSerializer = JsonSerializer.CreateDefault();

        public ExchangeSession(string server, string dc, string username, string password, string appId, string certThumbprint, string org, string tenantId)
        {
            try
            {
                this.server = server;
                this.username = username;
                this.password = password;
                this.dc = dc;
                this.appId = appId;
                this.certThumbprint = certThumbprint;
                this.org = org;
                this.tenantId = tenantId;

                // Set before validation, so the field holds a value even when the constructor
                // throws.
                this.lastUsed = DateTime.Now.Ticks;

                validateRequiredParam(server, "Missing server.");
                validateRequiredParam(username, "Missing username.");
                validateRequiredParam(password, "Missing password.");

                this.ex2k7 = server.StartsWith(EX2K7_PREFIX, StringComparison.OrdinalIgnoreCase);
                this.noex = server.StartsWith(MSOL_NOEX_PREFIX, StringComparison.OrdinalIgnoreCase);
                this.mg = this.noex || server.StartsWith(MSOL_PREFIX, StringComparison.OrdinalIgnoreCase);
                this.spol = mg && !server.EndsWith(":");

                // Because noex implies mg, this block runs for every Graph session. appId,
                // certThumbprint and tenantId are always required here, and org is required only
                // when Exchange Online will be connected.
                if (this.noex || this.mg)
                {
                    validateRequiredParam(appId, "Missing Azure Application ID.");
                    validateRequiredParam(certThumbprint, "Missing Certificate Thumbprint.");

                    if (!noex)
                    {
                        validateRequiredParam(org, "Missing Organization.");
                    }

                    if (this.mg)
                    {
                        validateRequiredParam(tenantId, "Missing Azure Tenant ID.");
                    }
                }

                // With no domain controller given, Exchange 2007 uses the PDC role owner of the
                // current domain. addDC then appends it to each Get command.
                if (this.dc == null && ex2k7)
                {
                    this.dc = Domain.GetCurrentDomain().PdcRoleOwner.Name;
                }

                if (ex2k7)
                {
                    // Exchange 2007 runs in this process without a remote credential, so the
                    // password is checked by a Windows logon before any runspace is built.
                    authenticateSession();
                }

                // Loading the schema runs PowerShell, so this is the first point where a runspace
                // is created and initialized.
                this.schema = loadSchema();
            }
            catch (Exception e)
            {
                // Tears down any runspace that loadSchema opened before the failure, including the
                // Graph counter decrement.
                destroyCurrentRunspace();
                throw e;
            }
        }

        /// <summary>
        /// Rejects both null and empty strings with a BadRequest ExchangeException.
        /// </summary>
        private void validateRequiredParam(string param, string error)
        {
            if (param == null || param.Length == 0)
            {
                throw new ExchangeException(error, HttpStatusCode.BadRequest);
            }
        }

        // Determines whether an existing session can be reused for the supplied parameters
        public bool isReusable(string server, string dc, string username, string password, string appId, string certThumbprint, string org, string tenantId)
        {
            // Server, dc, appId, certThumbprint, org and tenantId match when both are null or
            // equal ignoring case. Username must be non-null and equal ignoring case. Password
            // must be non-null and equal by ordinal, case-sensitive comparison.
            return isSameServer(server) &&
                isSameDc(dc) &&
                isSameUsername(username) &&
                isSamePassword(password) &&
                isSameAppId(appId) &&
                isSameCertThumbprint(certThumbprint) &&
                isSameOrg(org) &&
                isSameTenantId(tenantId);
        }

        private bool isSameServer(string server)
        {
            return server == this.server || (server != null && server.Equals(this.server, StringComparison.OrdinalIgnoreCase));
        }

        private bool isSameDc(string dc)
        {
            return dc == this.dc || (dc != null && dc.Equals(this.dc, StringComparison.OrdinalIgnoreCase));
        }

        private bool isSameUsername(string username)
        {
            return username != null && username.Equals(this.username, StringComparison.OrdinalIgnoreCase);
        }

        private bool isSamePassword(string password)
        {
            return password != null && password.Equals(this.password);
        }

        private bool isSameAppId(string appId)
        {
            return appId == this.appId || (appId != null && appId.Equals(this.appId, StringComparison.OrdinalIgnoreCase));
        }

        private bool isSameCertThumbprint(string certThumbprint)
        {
            return certThumbprint == this.certThumbprint || (certThumbprint != null && certThumbprint.Equals(this.certThumbprint, StringComparison.OrdinalIgnoreCase));
        }

        private bool isSameOrg(string org)
        {
            return org == this.org || (org != null && org.Equals(this.org, StringComparison.OrdinalIgnoreCase));
        }

        private bool isSameTenantId(string tenantId)
        {
            return tenantId == this.tenantId || (tenantId != null && tenantId.Equals(this.tenantId, StringComparison.OrdinalIgnoreCase));
        }

        ~ExchangeSession()
        {
            // The finalizer goes through the same teardown as Dispose.
            this.Dispose();
        }

        public void Dispose()
        {
            destroyCurrentRunspace();
        }

        private Runspace getRunspace()
        {
            // Fast path: the runspace is returned without refreshing lastUsed.
            if (this.runspace != null && this.runspaceInitialized)
            {
                return this.runspace;
            }

            if (this.runspace == null)
            {
                this.runspace = createRunspace();
            }

            // Also covers a runspace that was kept but reset, which reconnects without creating a
            // new runspace.
            if (!this.runspaceInitialized)
            {
                initRunspace();
            }

            this.lastUsed = DateTime.Now.Ticks;
            return this.runspace;
        }

        /// <summary>
        /// Used only by authenticateSession to test the credentials.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private Dictionary<string, Record> loadSchema()
        {
            // Builds one PowerShell array expression such as @((Get-EvveBexCommandSchema
            // New-Mailbox),(Get-EvveBexCommandSchema Set-Mailbox),(Get-EvveBexCommandSchema
            // Eat-Me)), so every schema comes back from a single invoke. The fixed final element
            // lets each loop item end with a comma.
            string joinedCmdlets = "@(";
            foreach (string cmdlet in cmdlets)
            {
                // The conditions, in order: Graph mode drops Enable- cmdlets except
                // Enable-Mailbox; non-Graph mode drops names containing "Mg"; no-Exchange mode
                // keeps only Mg and -SPO cmdlets; Exchange 2007 drops RegionalConfiguration and
                // MoveRequest cmdlets; -SPO cmdlets need spol. For example, MSOL:tenant keeps
                // New-MgUser and Add-SPOUser but drops Enable-MailUser.
                if ((!mg || !cmdlet.StartsWith("Enable-") || cmdlet.Equals("Enable-Mailbox"))
                  && (mg || !cmdlet.Contains("Mg"))
                  && (!noex || cmdlet.Contains("Mg") || cmdlet.Contains("-SPO"))
                  && (!ex2k7 || (!cmdlet.EndsWith("RegionalConfiguration") && !cmdlet.EndsWith("MoveRequest")))
                  && (spol || !cmdlet.Contains("-SPO")))
                {
                    joinedCmdlets += "(Get-EvveBexCommandSchema " + cmdlet + "),";
                }
            }
            joinedCmdlets += "(Get-EvveBexCommandSchema Eat-Me))";
            ICollection<PSObject> schemaEntries = invoke(new Command(joinedCmdlets, true), true);

            Dictionary<string, Record> newSchema = new Dictionary<string, Record>(StringComparer.InvariantCultureIgnoreCase);
            foreach (PSObject schemaEntry in schemaEntries)
            {
                // Null output entries are skipped. Each remaining entry's BaseObject is read as a
                // JSON string, and Add throws if two records share the same Name.
                if (schemaEntry != null)
                {
                    Record schemaRecord = this.jsonSerializer.Deserialize(new StringReader(schemaEntry.BaseObject as string), typeof(Record)) as Record;
                    newSchema.Add(schemaRecord["Name"] as string, schemaRecord);
                }
            }
            return newSchema;
        }

        private Runspace createRunspace()
        {
            Runspace newRunspace;
            // Exchange 2007 gets a local runspace with the Exchange admin snap-in; the snap-in
            // warning is discarded.
            if (ex2k7)
            {
                // Exchange 2007 on prem - Create exchange management shell
                RunspaceConfiguration config = RunspaceConfiguration.Create();
                PSSnapInException warning;
                config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
                newRunspace = RunspaceFactory.CreateRunspace(config);
            }
            else if (mg)
            {
                // Microsoft Graph - Create shell with modules already imported
                lock (mgCounterGate)
                {
                    // Only the first Graph runspace in the process is in-process and pre-imports
                    // the SharePoint module when spol is set. Any others are out of process with
                    // the default type files. Once destroyCurrentRunspace brings the count back to
                    // 0, the next one is in-process again.
                    if (mgCounter == 0) // First runspace is created in process
                    {
                        var initial = InitialSessionState.CreateDefault();
                        if (spol)
                        {
                            string[] modules = { "Microsoft.Online.SharePoint.Powershell" };
                            initial.ImportPSModule(modules);
                        }
                        newRunspace = RunspaceFactory.CreateRunspace(initial);
                    }
                    else // Further runspaces are created out of process
                    {
                        newRunspace = RunspaceFactory.CreateOutOfProcessRunspace(TypeTable.LoadDefaultTypeFiles());
                    }
                    mgCounter++;
                }
            }
            else // Create runspace, and add remote exchange session
            {
                // On-premises mode starts from a plain local runspace; initRunspace adds the
                // remote Exchange session later.
                newRunspace = RunspaceFactory.CreateRunspace();
            }
            try
            {
                newRunspace.Open();

                List<Command> commands = new List<Command>();

                // The helper definitions from defineSchemaHelpers, plus defineMgIdentityHelpers
                // for Graph, run once per new runspace before it is returned.
                defineSchemaHelpers(commands);

                if (mg)
                {
                    defineMgIdentityHelpers(commands);
                }

                invoke(newRunspace, commands, false);
            }
            catch (Exception)
            {
                // Closes the new runspace and counts it out before the error goes on
                this.runspace = newRunspace;
                // getRunspace calls this only while the field is null, so storing the failed
                // runspace here replaces nothing. runspaceInitialized is false, so only Close and
                // the counter decrement take effect.
                destroyCurrentRunspace();
                throw;
            }

            return newRunspace;
        }

        private void initRunspace()
        {
            try
            {
                ICollection<Command> commands = new List<Command>();

                // Order matters: the credential variables must exist before the connect commands
                // in createRemoteSessions refer to $BasicAuthCred, $appId, $certThumbprint,
                // $tenantId and $org.
                commands.Add(new Command("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process", true));

                setBasicAuthCreds(commands);
                setModernAuthCreds(commands);
                createRemoteSessions(commands);

                // The following commands ignore errors and the output and check if the user has no cmdlet ability.
                if (invoke(this.runspace, commands, false).Count != 0)
                {
                    // Any returned output from this batch is treated as a connection failure.
                    throw new ExchangeException("Cannot connect to the server.", HttpStatusCode.InternalServerError);
                }

                // Only the remote on-premises session needs its commands imported; the module is
                // kept in $evvebexExchangeModule so resetCurrentRunspace can remove it.
                if (!ex2k7 && !noex && !mg)
                {
                    try
                    {
                        // The commands above impersonate the user. Calling imported module commands 
                        // while impersonating will cause the commands to fail if the user cannot access 
                        // the directory being imported from - even if the impersonation should not have
                        // any affect on this command. Running this command without impersonating seems
                        // to work everywhere.
                        invoke(this.runspace, new Command("$evvebexExchangeModule = Import-PSSession $evvebexExchangeSession", true), false);
                    }
                    catch (Exception e1)
                    {
                        destroyCurrentRunspace(); // Calls below will fail - close and throw
                        throw e1;
                    }
                }

                // Set only after every step succeeded, so a partial setup is never reused.
                this.runspaceInitialized = true;
            }
            catch (Exception e)
            {
                destroyCurrentRunspace();
                throw e;
            }
        }

        private void setBasicAuthCreds(ICollection<Command> colCommands)
        {
            // Values go through quoteString before being spliced into script text. $BasicAuthCred
            // is used by New-PSSession on premises and by Connect-SPOService.
            colCommands.Add(new Command("$user = " + quoteString(username), true));
            colCommands.Add(new Command("$password = ConvertTo-SecureString " + quoteString(password) + " -AsPlainText -Force", true));
            colCommands.Add(new Command("$BasicAuthCred = New-Object System.Management.Automation.PsCredential($user,$password)", true));
        }

        private void setModernAuthCreds(ICollection<Command> colCommands)
        {
            // Graph modes only. $org is defined only when Exchange Online will be connected, which
            // matches the constructor's org check.
            if (this.noex || this.mg)
            {
                colCommands.Add(new Command("$appId = " + quoteString(this.appId), true));
                colCommands.Add(new Command("$certThumbprint = " + quoteString(this.certThumbprint), true));
                colCommands.Add(new Command("$tenantId = " + quoteString(this.tenantId), true));

                if (!this.noex)
                {
                    colCommands.Add(new Command("$org = " + quoteString(this.org), true));
                }
            }
        }

        private void createRemoteSessions(ICollection<Command> colCommands)
        {
            if (this.server != null)
            {
                // Inside Graph mode the connect order is Graph, then SharePoint Online if spol,
                // then Exchange Online unless noex.
                if (this.ex2k7)
                {
                    setExchangeServer(colCommands);
                }
                else if (this.mg)
                {
                    setMsGraph(colCommands);
                    setSpolIfNecessary(colCommands);
                    setExchangeOnlineIfNecessary(colCommands);
                }
                else
                {
                    setExchangeOnPrem(colCommands);
                }
            }
            else // online mode - connect to server
            {
                setExchangeOnlineIfNecessary(colCommands);
            }
        }

        private void setExchangeServer(ICollection<Command> colCommands)
        {
            // Exchange 2007 on prem
            colCommands.Add(new Command("Set-ExchangeServer " + quoteString(server.Substring(EX2K7_PREFIX.Length)), true));
        }

        private void setSpolIfNecessary(ICollection<Command> colCommands)
        {
            if (this.spol)
            {
                // Everything after the first colon is the SharePoint admin URL; "MSOL:tenant"
                // gives "tenant".
                var tenantName = server.Substring(server.IndexOf(':') + 1);
                colCommands.Add(new Command("Connect-SPOService -Credential $BasicAuthCred -Url " + quoteString(tenantName), true));
            }
        }

        private void setExchangeOnlineIfNecessary(ICollection<Command> colCommands)
        {
            // Skipped for MSOL-NOEX sessions, which have no $org. Uses the variables set in
            // setModernAuthCreds.
            if (!noex)
            {
                // Connect to exchange online
                colCommands.Add(new Command(
                    "Connect-ExchangeOnline -CertificateThumbPrint $certThumbprint -AppID $appId -Organization $org",
                    true));
            }
        }

        private void setExchangeOnPrem(ICollection<Command> colCommands)
        {
            // Exchange on prem
            colCommands.Add(new Command(
                "$evvebexExchangeSession = New-PSSession -Name " + DateTime.Now.Ticks +
                    " -ConfigurationName Microsoft.Exchange" +
                    " -ConnectionUri " + quoteString("https://" + server + "/PowerShell") +
                    " -Credential $BasicAuthCred" +
                    " -Authentication Negotiate",
                true));
        }

        private void setMsGraph(ICollection<Command> colCommands)
        {
            // Find cert from thumbprint
            colCommands.Add(new Command("$certPath = 'Cert:\\LocalMachine\\My\\' + $certThumbprint", true));
            colCommands.Add(new Command("$cert = Get-ChildItem -Path $certPath", true));

            // Connect to Graph
            colCommands.Add(new Command("Connect-MgGraph -ClientId $appId -TenantId $tenantId -Certificate $cert", true));
        }

        private void resetCurrentRunspace()
        {
            // Only an initialized runspace has connections to undo; an uninitialized one returns
            // at once.
            if (this.runspace != null && this.runspaceInitialized)
            {
                try
                {
                    // Graph with Exchange disconnects both Graph and Exchange Online, and
                    // on-premises removes the imported session and module. Exchange 2007 and
                    // MSOL-NOEX sessions skip this block.
                    if (!ex2k7 && !noex)
                    { 
                        if (mg)
                        {
                            invoke(this.runspace, new Command("Disconnect-MgGraph", true), false);
                            invoke(this.runspace, new Command("Disconnect-ExchangeOnline -Confirm:$false -ErrorAction 0", true), true);
                        }
                        else
                        {
                            invoke(this.runspace, new Command("Remove-PSSession -Session $evvebexExchangeSession", true), true);
                            invoke(this.runspace, new Command("Remove-Module $evvebexExchangeModule", true), true);
                        }
                    }

                    if (this.spol)
                    {
                        invoke(this.runspace, new Command("Disconnect-SPOService", true), true);
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged, not thrown, so a dead connection does not stop teardown.
                    Logger.error(e.ToString());
                }
                finally
                {
                    // Cleared even on failure, so the next getRunspace re-runs initRunspace on
                    // this runspace.
                    this.runspaceInitialized = false;
                }
            }
        }

        private void destroyCurrentRunspace()
        {
            // Does nothing when no runspace exists, so the nested catch blocks that call it twice
            // in a row are harmless.
            if (this.runspace != null)
            {
                try
                {
                    try
                    {
                        resetCurrentRunspace();
                    }
                    finally
                    {
                        // Close runs even when the disconnects fail. The Graph counter drops once
                        // for each Graph runspace this session closes.
                        this.runspace.Close();

                        if (mg)
                        {
                            lock(mgCounterGate)
                            {
                                mgCounter--;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.error(e.ToString());
                }
                finally
                {
                    // The field is cleared even if Close throws, so the next getRunspace builds a
                    // new runspace.
                    this.runspace = null;
                }
            }
        }

        private Record getResource(string resourceName, string identity)
        {
            // Unknown resource names return null rather than throwing.
            if (!resources.ContainsKey(resourceName))
            {
                return null;
            }

            ResourceDescriptor resource = resources[resourceName];
            Record record = null;

            if (resource.recipientType == null)
            {
                // Basic object
                string command = "Get-" + resource.resourceName + formatIdentity(resourceName, identity);
                // For objects without a recipient type, the first result of Get-<resourceName> is
                // the record.
                command = addDC(command);

                ICollection<PSObject> results = invoke(new Command(command, true), false);
                if (results.Count > 0)
                {
                    record = psObjectToRecord(results.First(), resourceName);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Recipient type
                string command = "Get-Recipient -RecipientType " + resource.recipientType + formatArg("Identity", identity);
                command = addDC(command);

                ICollection<PSObject> results = invoke(new Command(command, true), false);
                if (results.Count > 0)
                {
                    record = psObjectToRecord(results.First(), resourceName);
                    record = getAndMergeResource(identity, resource.resourceName, record);
                }
                else
                {
                    return null;
                }
            }

            if (record != null && resource.secondaryResourceGetters != null)
            {
                foreach (string secondaryResourceName in resource.secondaryResourceGetters)
                {
                    // A secondary getter runs only when its Get- schema was loaded in this mode.
                    // For example, Exchange 2007 leaves out MailboxRegionalConfiguration, so that
                    // getter is skipped.
                    if (schema.ContainsKey("Get-" + secondaryResourceName))
                    {
                        try
                        {
                            getAndMergeResource(identity, secondaryResourceName, record);
                        }
                        catch (Exception)
                        {
                            // Ignore - just don't merge in the attributes from this getter
                        }
                    }
                }
            }

            return record;
        }

        private Record getAndMergeResource(string identity, string resourceName, Record record)
        {
            // Mutates and returns the record passed in. If the command returns nothing, the record
            // is unchanged.
            string command = "Get-" + resourceName + formatArg("Identity ", identity);
            command = addDC(command);

            ICollection<PSObject> secondaryResults = invoke(new Command(command, true), false);

            if (secondaryResults.Count > 0)
            {
                record = psMergeObjectToRecord(record, secondaryResults.First());
            }
            return record;
        }

        private List<Record> getResources(string resourceName, string filter, string maxResults)
        {
            if (!resources.ContainsKey(resourceName))
            {
                return null;
            }

            ResourceDescriptor resource = resources[resourceName];
            List<Record> records;

            if (resource.recipientType == null)
            {
                // Basic object
                // mg looks for 'PageSize' not 'ResultSize' to limit number returned
                string command = addDC("Get-" + resource.resourceName + formatArg("Filter", filter) + formatArg(resource.resourceName.StartsWith("Mg") ? "PageSize" : "ResultSize", maxResults));
                records = psObjectsToRecords(invoke(new Command(command, true), false), resourceName);
            }
            else
            {
                // Recipient type
                string command = "Get-Recipient -RecipientType " + resource.recipientType + formatArg("Filter", filter) + formatArg("ResultSize", maxResults);
                command = addDC(command);

                records = psObjectsToRecords(invoke(new Command(command, true), false), resourceName);

                foreach (Record record in records)
                {
                    // Each listed recipient is merged with its own Get-<resourceName> output by
                    // its Identity value. Unlike the secondary getters below, a failure here is
                    // not caught.
                    getAndMergeResource(record.GetFirstValue("Identity"), resource.resourceName, record);
                }
            }

            if (records != null && resource.secondaryResourceGetters != null)
            {
                foreach (Record record in records)
                {
                    foreach (string secondaryResourceName in resource.secondaryResourceGetters)
                    {
                        if (schema.ContainsKey("Get-" + secondaryResourceName))
                        {
                            try
                            {
                                getAndMergeResource(record.GetFirstValue("Identity"), secondaryResourceName, record);
                            }
                            catch (Exception)
                            {
                                // Ignore - just don't merge in the attributes from this getter
                            }
                        }
                    }
                }
            }

            return records;
        }

        private List<Record> getMgResources(string resourceName, string filter, string maxResults)
        {
            // Here the filter is a JSON object turned into Get- parameters, not a Filter string.
            // An empty filter adds no parameters, and no DomainController argument is appended.
            string command = "Get-" + resourceName + formatArg("PageSize", maxResults) +
                jsonRecordToParams("Get-" + resourceName, filter);

            var results = invoke(new Command(command, true), false);
            return psObjectsToRecords(results, resourceName);
        }

        bool recipientLookupDisabled
        {
            // True only for MSOL-NOEX sessions.
            get { return noex; }
        }

        protected class ResourceDescriptor
        {
            public readonly string resourceName;
            public readonly string recipientType;
            /// <summary>
            /// Names of secondary resources for Set- calls. For Mailbox these include User and
            /// UserPhoto, which have no matching getter.
            /// </summary>
            public readonly string[] secondaryResourceSetters;
            /// <summary>
            /// Names of secondary Get- cmdlets whose output is merged into each read record. Null
            /// means none.
            /// </summary>
            public readonly string[] secondaryResourceGetters;

            public ResourceDescriptor(string resourceName, string recipientType, string[] secondaryResourceSetters, string[] secondaryResourceGetters)
            {
                this.resourceName = resourceName;
                this.recipientType = recipientType;
                this.secondaryResourceSetters = secondaryResourceSetters;
                this.secondaryResourceGetters = secondaryResourceGetters;
            }
        }

        // Exchange 2007 runs in this process, so the credentials are checked by a Windows logon first.
        private void authenticateSession()
        {
            // "DOMAIN\name" gives domain "DOMAIN" and user "name". A name without a backslash is
            // passed with a null domain.
            string[] parts = username.Split('\\');
            IntPtr token = IntPtr.Zero;
            // LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT
            if (!LogonUser(parts[parts.Length - 1], parts.Length > 1 ? parts[0] : null, password, 3, 0, ref token))
            {
                throw new ExchangeException("Logon failure: unknown user name or bad password.", HttpStatusCode.Unauthorized);
            }
            // Only the success of the logon matters, so the token is closed at once.
            CloseHandle(token);
        }

        private string addDC(string cmd)
        {
            // Graph commands never get a domain controller, and other modes get one only when dc
            // is set. Exchange 2007 always has one from the constructor.
            return (dc != null && !mg) ? cmd + formatArg("DomainController", dc) : cmd;
        }

        private Record psObjectToRecord(PSObject psObject, string resourceName)
        {
            return psMergeObjectToRecord(new Record(), psObject);
        }

        private List<Record> psObjectsToRecords(ICollection<PSObject> psObjects, string resourceName)
        {
            // Null entries in the output are dropped before conversion.
            return psObjects.Where(o => o != null).Select(o => psObjectToRecord(o, resourceName)).ToList();
        }

        private Record psMergeObjectToRecord(Record record, PSObject psObject)
        {
            foreach (PSPropertyInfo property in psObject.Properties)
            {
                // An existing key is overwritten, so the last merged object wins for shared
                // property names.
                record[property.Name] = psValueToRecordValue(property.Value);
            }
            return record;
        }

        private Record psSubObjectToRecord(PSObject psObject)
        {
            return psMergeObjectToRecord(new Record(), psObject);
        }

        // Plain values stay, collections become lists and other objects Records.
        private object psValueToRecordValue(object value)
        {
            PSObject psObject = value as PSObject;
            object baseObject = psObject != null ? psObject.BaseObject : value;
            // Strings are checked before IEnumerable because a string would otherwise become a
            // list of characters.
            if (baseObject == null || baseObject is string || baseObject is ValueType)
            {
                return baseObject;
            }
            if (baseObject is System.Collections.IEnumerable)
            {
                // Items are converted recursively. An IDictionary is enumerable, so it becomes a
                // list of its enumerated entries.
                System.Collections.ArrayList list = new System.Collections.ArrayList();
                foreach (object item in (System.Collections.IEnumerable)baseObject)
                {
                    list.Add(psValueToRecordValue(item));
                }
                return list;
            }
            // Any other object becomes a nested Record of its properties; a bare .NET value is
            // wrapped in a PSObject first.
            return psSubObjectToRecord(psObject ?? new PSObject(value));
        }

        private string recordToJson(Record record)
        {
            StringWriter writer = new StringWriter();
            this.jsonSerializer.Serialize(writer, record);
            return writer.ToString();
        }

        private string jsonRecordToParams(string cmdlet, string json)
        {
            // Returns an empty string for null or empty JSON, so callers can append the result.
            if (string.IsNullOrEmpty(json))
            {
                return "";
            }
            return recordToParams(cmdlet, this.jsonSerializer.Deserialize(new StringReader(json), typeof(Record)) as Record);
        }

        // Graph needs a MailNickname to create users and groups: one is made from the UPN or the display name.
        private string getMailNicknameParamIfNecessary(string cmdlet, Record record, string paramName, string value)
        {
            // An explicit MailNickname in the record always takes precedence.
            if (record.ContainsKey("MailNickname"))
            {
                return "";
            }
            if (cmdlet.Equals("New-MgUser") && paramName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase))
            {
                return formatArg("MailNickname", value.Split('@')[0]);
            }
            if (cmdlet.Equals("New-MgGroup") && paramName.Equals("DisplayName", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps only letters and digits, so "Sales Team 2" gives "SalesTeam2".
                return formatArg("MailNickname", new string(value.Where(char.IsLetterOrDigit).ToArray()));
            }
            return "";
        }

        private string getRequiredDefaultParamsForMgResources(string parameters, string cmdlet)
        {
            string s = "";
            // The checks look for the parameter text with a leading space. New-MgUser gets
            // -AccountEnabled unless it is present. New-MgGroup gets -MailEnabled:$false and
            // -SecurityEnabled unless present, so " -DisplayName x" becomes a security-only group.
            if (cmdlet.Equals("New-MgUser") && !parameters.Contains(" -AccountEnabled"))
            {
                s += " -AccountEnabled";
            }
            if (cmdlet.Equals("New-MgGroup"))
            {
                s += parameters.Contains(" -MailEnabled") ? "" : " -MailEnabled:$false";
                s += parameters.Contains(" -SecurityEnabled") ? "" : " -SecurityEnabled";
            }
            return s;
        }
    }
}
