# Stand-in for the servers that mideDor commands (Exchange, Exchange Online, Microsoft Graph,
# SharePoint Online): a plain module that PowerShellHost loads into every runspace. The connection
# cmdlets accept their parameters and do nothing else.

function Set-ExecutionPolicy { param([string]$ExecutionPolicy, [string]$Scope, [switch]$Force) }
function New-PSSession { param([string]$Name, [string]$ConfigurationName, [string]$ConnectionUri, [pscredential]$Credential, [string]$Authentication) }
function Import-PSSession { param([Parameter(Position = 0)]$Session) return $null }
function Remove-PSSession { param($Session) }
function Set-ExchangeServer { param([Parameter(Position = 0)][string]$Identity) }
function Connect-ExchangeOnline { param([string]$CertificateThumbPrint, [string]$AppID, [string]$Organization) }
function Disconnect-ExchangeOnline { [CmdletBinding(SupportsShouldProcess)] param() }
function Connect-MgGraph { param([string]$ClientId, [string]$TenantId, $Certificate) }
function Disconnect-MgGraph { param() }
function Connect-SPOService { param([pscredential]$Credential, [string]$Url) }
function Disconnect-SPOService { param() }

# The certificate store is Windows's: the Cert:\LocalMachine\My\<thumbprint> lookup finds nothing,
# every other path goes on to the real Get-ChildItem.
function Get-ChildItem {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Path, [switch]$Recurse, [switch]$Force, [string]$Filter)
    if ($Path -like 'Cert:\*') { return }
    Microsoft.PowerShell.Management\Get-ChildItem @PSBoundParameters
}

# The directory cmdlets, over $StandInDirectory: one table that the host shares between all its runspaces.
. $PSScriptRoot/Exchange.ps1
. $PSScriptRoot/Graph.ps1
. $PSScriptRoot/SharePoint.ps1

Export-ModuleMember -Function *
