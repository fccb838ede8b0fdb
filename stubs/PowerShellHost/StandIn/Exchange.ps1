# Stand-in for Exchange (on premises, through the remote session) and Exchange Online: the recipient
# and move request cmdlets that mideDor runs, over one directory kept in $StandInDirectory['Exchange'].
# An identity is a Name, Alias, UserPrincipalName, PrimarySmtpAddress or Guid; Identity answers the Name.

# The RecipientType values each noun works on; Disable- leaves the plain object that Enable- takes up again.
$ExchangeTypes = @{
    Mailbox = @('UserMailbox'); MailUser = @('MailUser'); MailContact = @('MailContact')
    DistributionGroup = 'MailUniversalDistributionGroup', 'MailUniversalSecurityGroup'
    User = 'User', 'UserMailbox', 'MailUser'; Contact = 'Contact', 'MailContact'
    Group = 'Group', 'MailUniversalDistributionGroup', 'MailUniversalSecurityGroup'
    Member = 'UserMailbox', 'MailUser', 'MailContact', 'MailUniversalDistributionGroup', 'MailUniversalSecurityGroup'
}
$ExchangeDisabled = @{ Mailbox = 'User'; MailUser = 'User'; MailContact = 'Contact'; DistributionGroup = 'Group' }
$ExchangeMailFields = 'Alias', 'PrimarySmtpAddress', 'EmailAddresses', 'ExternalEmailAddress', 'HiddenFromAddressListsEnabled'

function Get-ExchangeDirectory {
    if (-not $StandInDirectory.ContainsKey('Exchange')) {
        $StandInDirectory['Exchange'] = @{ Recipients = [Collections.ArrayList]::new(); Members = @{}; MoveRequests = [Collections.ArrayList]::new() }
    }
    $StandInDirectory['Exchange']
}

function Find-ExchangeRecipient([string]$Identity, [string[]]$Type) {
    $found = (Get-ExchangeDirectory).Recipients.Where({ (-not $Type -or $_.RecipientType -in $Type) -and
        $Identity -in $_.Name, $_.Alias, $_.UserPrincipalName, $_.PrimarySmtpAddress, $_.Guid }, 'First')
    if (-not $found) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." -Category ObjectNotFound }
    $found
}

function ConvertTo-ExchangeObject($Entry) {
    $out = [ordered]@{ Identity = $Entry.Name }
    foreach ($key in $Entry.Keys) { $out[$key] = $Entry[$key] }
    [pscustomobject]$out
}

function Select-ExchangeResult($Entries, [string]$ResultSize) {
    $count = if ($ResultSize -match '^\d+$') { [int]$ResultSize } else { [int]::MaxValue }
    $Entries | Select-Object -First $count | ForEach-Object { ConvertTo-ExchangeObject $_ }
}

# Stores what a cmdlet was given: its bound parameters but the identity, members, secrets, switches and common ones.
function Save-ExchangeFields($Entry, $Bound) {
    $skip = @('Identity', 'Members', 'Member', 'DomainController') + [Management.Automation.Cmdlet]::CommonParameters + [Management.Automation.Cmdlet]::OptionalCommonParameters
    foreach ($key in $Bound.Keys) {
        if ($key -notin $skip -and $Bound[$key] -isnot [securestring] -and $Bound[$key] -isnot [switch]) { $Entry[$key] = $Bound[$key] }
    }
}

function Get-ExchangeGroupType([string]$Type) {
    if ($Type -eq 'Security') { 'MailUniversalSecurityGroup' } else { 'MailUniversalDistributionGroup' }
}

# An OPATH filter as Exchange takes it: Property -eq|-ne|-like 'value' clauses joined by -and and -or
# (-and binds first). Answers the alternatives, each a list of clauses that must all hold.
function ConvertFrom-ExchangeFilter([string]$Filter) {
    $clause = '(?i)\G\s*(?:^|-(?<join>and|or)\s+)(?<p>\w+)\s+-(?<op>eq|ne|like)\s+(?<q>[''"])(?<v>.*?)\k<q>\s*'
    $alternatives = [Collections.ArrayList]::new()
    $end = 0
    foreach ($m in [regex]::Matches($Filter.Trim(), $clause)) {
        if ($m.Groups['join'].Value -ne 'and') { $all = [Collections.ArrayList]::new(); [void]$alternatives.Add($all) }
        [void]$all.Add(@{ Property = $m.Groups['p'].Value; Op = $m.Groups['op'].Value; Value = $m.Groups['v'].Value })
        $end = $m.Index + $m.Length
    }
    if ($end -eq 0 -or $end -ne $Filter.Trim().Length) { throw "Cannot bind parameter 'Filter' to the target: ""$Filter"" is not a valid filter." }
    , $alternatives
}

function Test-ExchangeFilter($Entry, $Alternatives) {
    foreach ($all in $Alternatives) {
        $ok = $true
        foreach ($c in $all) {
            $values = [string[]]@($Entry[$c.Property])
            $hit = if ($c.Op -eq 'like') { $values -like $c.Value } else { $values -eq $c.Value }
            if (($hit.Count -gt 0) -eq ($c.Op -eq 'ne')) { $ok = $false }
        }
        if ($ok) { return $true }
    }
    $false
}

function Get-ExchangeRecipients([string]$Identity, [string[]]$Type, [string]$Filter, [string]$ResultSize) {
    if ($Identity) { Find-ExchangeRecipient $Identity $Type | ForEach-Object { ConvertTo-ExchangeObject $_ }; return }
    $alternatives = if ($Filter) { ConvertFrom-ExchangeFilter $Filter }
    $entries = (Get-ExchangeDirectory).Recipients.Where({ (-not $Type -or $_.RecipientType -in $Type) -and (-not $Filter -or (Test-ExchangeFilter $_ $alternatives)) })
    Select-ExchangeResult $entries $ResultSize
}

function New-ExchangeRecipient($Cmdlet, $Bound, [string]$Type) {
    $dir = Get-ExchangeDirectory
    if ($dir.Recipients.Where({ $_.Name -eq $Bound.Name })) { Write-Error "The object '$($Bound.Name)' already exists."; return }
    if (-not $Cmdlet.ShouldProcess($Bound.Name)) { return }
    $entry = [ordered]@{ Name = $Bound.Name; RecipientType = $Type; Guid = [guid]::NewGuid().ToString() }
    Save-ExchangeFields $entry $Bound
    [void]$dir.Recipients.Add($entry)
    $entry
}

function Enable-ExchangeRecipient($Cmdlet, $Bound, [string]$Noun) {
    $entry = Find-ExchangeRecipient $Bound.Identity $ExchangeDisabled[$Noun]
    if (-not $entry -or -not $Cmdlet.ShouldProcess($Bound.Identity)) { return }
    $entry.RecipientType = if ($Noun -eq 'DistributionGroup') { Get-ExchangeGroupType $entry.Type } else { $ExchangeTypes[$Noun][0] }
    Save-ExchangeFields $entry $Bound
    ConvertTo-ExchangeObject $entry
}

function Set-ExchangeRecipient($Cmdlet, $Bound, [string]$Noun) {
    $entry = Find-ExchangeRecipient $Bound.Identity $ExchangeTypes[$Noun]
    if ($entry -and $Cmdlet.ShouldProcess($Bound.Identity)) { Save-ExchangeFields $entry $Bound }
}

function Disable-ExchangeRecipient($Cmdlet, [string]$Identity, [string]$Noun) {
    $entry = Find-ExchangeRecipient $Identity $ExchangeTypes[$Noun]
    if (-not $entry -or -not $Cmdlet.ShouldProcess($Identity)) { return }
    $entry.RecipientType = $ExchangeDisabled[$Noun]
    foreach ($field in $ExchangeMailFields) { $entry.Remove($field) }
}

# Removing a recipient also takes it out of its groups and drops its own members and move request.
function Remove-ExchangeRecipient($Cmdlet, [string]$Identity, [string]$Noun) {
    $entry = Find-ExchangeRecipient $Identity $ExchangeTypes[$Noun]
    if (-not $entry -or -not $Cmdlet.ShouldProcess($Identity)) { return }
    $dir = Get-ExchangeDirectory
    $dir.Recipients.Remove($entry)
    $dir.Members.Remove($entry.Guid)
    foreach ($members in $dir.Members.Values) { $members.Remove($entry.Guid) }
    foreach ($move in @($dir.MoveRequests.Where({ $_.ExchangeGuid -eq $entry.Guid }))) { $dir.MoveRequests.Remove($move) }
}

function Get-Recipient {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string[]]$RecipientType, [string]$Filter, [ValidatePattern('^(\d+|unlimited)$')][string]$ResultSize, [string]$DomainController)
    Get-ExchangeRecipients $Identity $RecipientType $Filter $ResultSize
}

# Mailbox
function New-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [string]$DisplayName, [string]$Alias, [string]$FirstName, [string]$LastName, [string]$UserPrincipalName,
        [securestring]$Password, [string]$PrimarySmtpAddress, [string]$Database, [bool]$ResetPasswordOnNextLogon, [string]$DomainController)
    New-ExchangeRecipient $PSCmdlet $PSBoundParameters UserMailbox | ForEach-Object { ConvertTo-ExchangeObject $_ }
}
function Enable-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DisplayName, [string]$Alias, [string]$PrimarySmtpAddress, [string]$Database, [string]$DomainController)
    Enable-ExchangeRecipient $PSCmdlet $PSBoundParameters Mailbox
}
function Get-Mailbox {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$DomainController)
    Get-ExchangeRecipients $Identity $ExchangeTypes.Mailbox
}
function Set-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$Name, [string]$DisplayName, [string]$Alias, [string]$PrimarySmtpAddress,
        [string[]]$EmailAddresses, [bool]$HiddenFromAddressListsEnabled, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters Mailbox
}
function Set-User {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$FirstName, [string]$LastName, [string]$Title, [string]$Department,
        [string]$Phone, [string]$Notes, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters User
}
function Set-CASMailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [bool]$OWAEnabled, [bool]$ActiveSyncEnabled, [bool]$PopEnabled, [bool]$ImapEnabled, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters Mailbox
}
function Set-MailboxRegionalConfiguration {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$Language, [string]$TimeZone, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters Mailbox
}
function Set-UserPhoto {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [byte[]]$PictureData, [string]$DomainController)
    $entry = Find-ExchangeRecipient $Identity $ExchangeTypes.Mailbox
    if ($entry -and $PSCmdlet.ShouldProcess($Identity)) { $entry.HasPicture = $PictureData.Length -gt 0 }
}
function Remove-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DomainController)
    Remove-ExchangeRecipient $PSCmdlet $Identity Mailbox
}
function Disable-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DomainController)
    Disable-ExchangeRecipient $PSCmdlet $Identity Mailbox
}

# MailUser
function New-MailUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [string]$ExternalEmailAddress, [string]$DisplayName, [string]$Alias, [string]$FirstName, [string]$LastName,
        [string]$UserPrincipalName, [securestring]$Password, [string]$PrimarySmtpAddress, [string]$DomainController)
    New-ExchangeRecipient $PSCmdlet $PSBoundParameters MailUser | ForEach-Object { ConvertTo-ExchangeObject $_ }
}
function Enable-MailUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$ExternalEmailAddress, [string]$DisplayName, [string]$Alias, [string]$PrimarySmtpAddress, [string]$DomainController)
    Enable-ExchangeRecipient $PSCmdlet $PSBoundParameters MailUser
}
function Get-MailUser {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$DomainController)
    Get-ExchangeRecipients $Identity $ExchangeTypes.MailUser
}
function Set-MailUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$Name, [string]$DisplayName, [string]$Alias, [string]$ExternalEmailAddress,
        [string]$PrimarySmtpAddress, [string[]]$EmailAddresses, [bool]$HiddenFromAddressListsEnabled, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters MailUser
}
function Remove-MailUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DomainController)
    Remove-ExchangeRecipient $PSCmdlet $Identity MailUser
}
function Disable-MailUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DomainController)
    Disable-ExchangeRecipient $PSCmdlet $Identity MailUser
}

# MailContact
function New-MailContact {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$ExternalEmailAddress, [string]$DisplayName, [string]$Alias,
        [string]$FirstName, [string]$LastName, [string]$PrimarySmtpAddress, [string]$DomainController)
    New-ExchangeRecipient $PSCmdlet $PSBoundParameters MailContact | ForEach-Object { ConvertTo-ExchangeObject $_ }
}
function Enable-MailContact {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [Parameter(Mandatory)][string]$ExternalEmailAddress, [string]$DisplayName, [string]$Alias,
        [string]$PrimarySmtpAddress, [string]$DomainController)
    Enable-ExchangeRecipient $PSCmdlet $PSBoundParameters MailContact
}
function Get-MailContact {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$DomainController)
    Get-ExchangeRecipients $Identity $ExchangeTypes.MailContact
}
function Set-MailContact {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$Name, [string]$DisplayName, [string]$Alias, [string]$ExternalEmailAddress,
        [string]$PrimarySmtpAddress, [string[]]$EmailAddresses, [bool]$HiddenFromAddressListsEnabled, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters MailContact
}
function Set-Contact {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$FirstName, [string]$LastName, [string]$Title, [string]$Department,
        [string]$Phone, [string]$Notes, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters Contact
}
function Remove-MailContact {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DomainController)
    Remove-ExchangeRecipient $PSCmdlet $Identity MailContact
}
function Disable-MailContact {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DomainController)
    Disable-ExchangeRecipient $PSCmdlet $Identity MailContact
}

# DistributionGroup: the members are kept by group Guid, as recipient Guids.
function New-DistributionGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [string]$DisplayName, [string]$Alias, [string]$PrimarySmtpAddress, [ValidateSet('Distribution', 'Security')][string]$Type,
        [string[]]$Members, [string[]]$ManagedBy, [string]$Notes, [string]$DomainController)
    $found = [Collections.ArrayList]::new()
    foreach ($member in $Members) {
        $recipient = Find-ExchangeRecipient $member $ExchangeTypes.Member
        if (-not $recipient) { return }
        [void]$found.Add($recipient.Guid)
    }
    $entry = New-ExchangeRecipient $PSCmdlet $PSBoundParameters (Get-ExchangeGroupType $Type)
    if (-not $entry) { return }
    (Get-ExchangeDirectory).Members[$entry.Guid] = $found
    ConvertTo-ExchangeObject $entry
}
function Enable-DistributionGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DisplayName, [string]$Alias, [string]$PrimarySmtpAddress, [string]$DomainController)
    Enable-ExchangeRecipient $PSCmdlet $PSBoundParameters DistributionGroup
}
function Get-DistributionGroup {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$DomainController)
    Get-ExchangeRecipients $Identity $ExchangeTypes.DistributionGroup
}
function Set-DistributionGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [switch]$BypassSecurityGroupManagerCheck, [string]$Name, [string]$DisplayName, [string]$Alias,
        [string]$PrimarySmtpAddress, [string[]]$EmailAddresses, [string[]]$ManagedBy, [bool]$HiddenFromAddressListsEnabled,
        [bool]$RequireSenderAuthenticationEnabled, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters DistributionGroup
}
function Set-Group {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$Notes, [string]$DomainController)
    Set-ExchangeRecipient $PSCmdlet $PSBoundParameters Group
}
function Remove-DistributionGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [switch]$BypassSecurityGroupManagerCheck, [string]$DomainController)
    Remove-ExchangeRecipient $PSCmdlet $Identity DistributionGroup
}
function Disable-DistributionGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [switch]$BypassSecurityGroupManagerCheck, [string]$DomainController)
    Disable-ExchangeRecipient $PSCmdlet $Identity DistributionGroup
}

function Get-DistributionGroupMember {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [ValidatePattern('^(\d+|unlimited)$')][string]$ResultSize, [string]$DomainController)
    $group = Find-ExchangeRecipient $Identity $ExchangeTypes.DistributionGroup
    if (-not $group) { return }
    $members = (Get-ExchangeDirectory).Members[$group.Guid]
    Select-ExchangeResult (Get-ExchangeDirectory).Recipients.Where({ $_.Guid -in $members }) $ResultSize
}
function Add-DistributionGroupMember {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$Member, [switch]$BypassSecurityGroupManagerCheck, [string]$DomainController)
    $group = Find-ExchangeRecipient $Identity $ExchangeTypes.DistributionGroup
    $entry = if ($group) { Find-ExchangeRecipient $Member $ExchangeTypes.Member }
    if (-not $entry -or -not $PSCmdlet.ShouldProcess($Identity)) { return }
    $members = (Get-ExchangeDirectory).Members[$group.Guid]
    if ($entry.Guid -in $members) { Write-Error "The recipient '$Member' is already a member of the group '$Identity'." } else { [void]$members.Add($entry.Guid) }
}
function Remove-DistributionGroupMember {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$Member, [switch]$BypassSecurityGroupManagerCheck, [string]$DomainController)
    $group = Find-ExchangeRecipient $Identity $ExchangeTypes.DistributionGroup
    $entry = if ($group) { Find-ExchangeRecipient $Member $ExchangeTypes.Member }
    if (-not $entry -or -not $PSCmdlet.ShouldProcess($Identity)) { return }
    $members = (Get-ExchangeDirectory).Members[$group.Guid]
    if ($entry.Guid -notin $members) { Write-Error "The recipient '$Member' isn't a member of the group '$Identity'." } else { $members.Remove($entry.Guid) }
}

# MoveRequest: one per mailbox, found through the mailbox's identity.
function Find-ExchangeMoveRequest([string]$Identity) {
    $mailbox = Find-ExchangeRecipient $Identity $ExchangeTypes.Mailbox
    $found = if ($mailbox) { (Get-ExchangeDirectory).MoveRequests.Where({ $_.ExchangeGuid -eq $mailbox.Guid }) }
    if ($mailbox -and -not $found) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." -Category ObjectNotFound }
    $found
}
function New-MoveRequest {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$TargetDatabase, [string]$BatchName, [string]$DomainController)
    $mailbox = Find-ExchangeRecipient $Identity $ExchangeTypes.Mailbox
    if (-not $mailbox -or -not $PSCmdlet.ShouldProcess($Identity)) { return }
    $dir = Get-ExchangeDirectory
    if ($dir.MoveRequests.Where({ $_.ExchangeGuid -eq $mailbox.Guid })) { Write-Error "A move request for '$Identity' already exists."; return }
    $move = [ordered]@{ Name = $mailbox.Name; DisplayName = $mailbox.DisplayName; ExchangeGuid = $mailbox.Guid; Status = 'Queued' }
    Save-ExchangeFields $move $PSBoundParameters
    [void]$dir.MoveRequests.Add($move)
    ConvertTo-ExchangeObject $move
}
function Get-MoveRequest {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$Status, [string]$BatchName, [string]$TargetDatabase,
        [ValidatePattern('^(\d+|unlimited)$')][string]$ResultSize, [string]$DomainController)
    if ($Identity) { Find-ExchangeMoveRequest $Identity | ForEach-Object { ConvertTo-ExchangeObject $_ }; return }
    Select-ExchangeResult (Get-ExchangeDirectory).MoveRequests.Where({ (-not $Status -or $_.Status -eq $Status) -and
        (-not $BatchName -or $_.BatchName -eq $BatchName) -and (-not $TargetDatabase -or $_.TargetDatabase -eq $TargetDatabase) }) $ResultSize
}
function Set-MoveRequest {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$BatchName, [string]$DomainController)
    $move = Find-ExchangeMoveRequest $Identity
    if ($move -and $PSCmdlet.ShouldProcess($Identity)) { Save-ExchangeFields $move $PSBoundParameters }
}
function Remove-MoveRequest {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [string]$DomainController)
    $move = Find-ExchangeMoveRequest $Identity
    if ($move -and $PSCmdlet.ShouldProcess($Identity)) { (Get-ExchangeDirectory).MoveRequests.Remove($move) }
}
