# Stand-in for Microsoft Graph (the Microsoft.Graph cmdlets that mideDor runs): users with their
# licences, groups, directory roles, the members of both, and the deleted users, kept in
# $StandInDirectory['Graph']. Subscribed SKUs and directory roles are tenant data from TenantData.json.

$script:GraphUserFields = 'DisplayName', 'GivenName', 'Surname', 'UserPrincipalName', 'MailNickname', 'Mail',
    'AccountEnabled', 'JobTitle', 'Department', 'OfficeLocation', 'FaxNumber'
$script:GraphGroupFields = 'DisplayName', 'Description', 'MailNickname', 'Mail', 'MailEnabled', 'SecurityEnabled', 'GroupTypes'

# The tenant, made on first use: tables of objects by id; Members holds the member ids of each group and role.
function Get-GraphTenant {
    [Threading.Monitor]::Enter($StandInDirectory.SyncRoot)
    try {
        if (-not $StandInDirectory.ContainsKey('Graph')) {
            $data = Get-Content -Raw "$PSScriptRoot/TenantData.json" | ConvertFrom-Json
            $tenant = @{ Skus = $data.SubscribedSkus }
            foreach ($name in 'Users', 'Groups', 'Roles', 'Deleted', 'Members') { $tenant[$name] = [hashtable]::Synchronized(@{}) }
            foreach ($role in $data.DirectoryRoles) { $tenant.Roles[$role.Id] = $role; Add-GraphMemberSet $tenant $role.Id }
            $StandInDirectory['Graph'] = $tenant
        }
        $StandInDirectory['Graph']
    } finally { [Threading.Monitor]::Exit($StandInDirectory.SyncRoot) }
}

function Add-GraphMemberSet($Tenant, [string]$Id) {
    $Tenant.Members[$Id] = [Collections.Generic.HashSet[string]]::new([StringComparer]::OrdinalIgnoreCase)
}

# A copy of a table's objects, taken under its lock since other runspaces may change it meanwhile.
function Get-GraphValues($Table) {
    [Threading.Monitor]::Enter($Table.SyncRoot)
    try { @($Table.Values) } finally { [Threading.Monitor]::Exit($Table.SyncRoot) }
}

# The object of that id in the first table that holds it, or Graph's NotFound error.
function Get-GraphItem($Tables, [string]$Id) {
    foreach ($table in $Tables) { if ($Id -and $table.ContainsKey($Id)) { return $table[$Id] } }
    Write-Error -Category ObjectNotFound -ErrorId Request_ResourceNotFound ("[Request_ResourceNotFound] : Resource '$Id' does not exist " +
        "or one of its queried reference-property objects are not present. Status: 404 (NotFound)")
}

function Write-GraphBadRequest([string]$Message) {
    Write-Error -Category InvalidArgument -ErrorId Request_BadRequest "[Request_BadRequest] : $Message Status: 400 (BadRequest)"
}

# Sets the bound values among Names; switches become booleans.
function Set-GraphValues($Item, $Bound, $Names) {
    foreach ($name in $Names.Where({ $Bound.ContainsKey($_) })) {
        $Item[$name] = $Bound[$name] -is [switch] ? $Bound[$name].IsPresent : $Bound[$name]
    }
}

function New-GraphItem($Bound, $Names) {
    $item = [ordered]@{ Id = [guid]::NewGuid().ToString() }
    foreach ($name in $Names) { $item[$name] = $null }
    Set-GraphValues $item $Bound $Names
    $item
}

# Objects matching -Filter ("P eq 'v'" or "startswith(P,'v')") and -Search ('"P:v" OR "P:v"', each a
# case-insensitive prefix), by display name; one page of them unless -All.
function Select-GraphObject($Objects, [string]$Filter, [string]$Search, [int]$PageSize, [switch]$All) {
    $found = @($Objects | Sort-Object { $_.DisplayName })
    if ($Filter -match "^\s*(\w+)\s+eq\s+'(.*)'\s*$") {
        $property, $value = $Matches[1], ($Matches[2] -replace "''", "'")
        $found = $found.Where({ "$($_.$property)" -eq $value })
    } elseif ($Filter -match "^\s*startswith\(\s*(\w+)\s*,\s*'(.*)'\s*\)\s*$") {
        $property, $value = $Matches[1], ($Matches[2] -replace "''", "'")
        $found = $found.Where({ "$($_.$property)".StartsWith($value, 'OrdinalIgnoreCase') })
    } elseif ($Filter) {
        return Write-GraphBadRequest "Invalid filter clause: $Filter."
    }
    if ($Search) {
        $clauses = @(foreach ($clause in $Search -csplit '\s+OR\s+') {
            if ($clause.Trim([char[]]'" ') -match '^(\w+):(.*)$') { @{ Property = $Matches[1]; Value = $Matches[2] } }
        })
        $found = $found.Where({
            $object = $_
            $clauses.Where({ "$($object.($_.Property))" -and "$($object.($_.Property))".StartsWith($_.Value, 'OrdinalIgnoreCase') }).Count
        })
    }
    $All ? $found : ($found | Select-Object -First ($PageSize ? $PageSize : 100))
}

# The members as Graph's directory objects: the Id, and the rest in AdditionalProperties.
function Get-GraphMember($Tenant, $Owner) {
    foreach ($id in @($Tenant.Members[$Owner.Id])) {
        $user = $Tenant.Users[$id]
        $object = $user ?? $Tenant.Groups[$id]
        [pscustomobject]@{ Id = $id; AdditionalProperties = @{
            '@odata.type' = $user ? '#microsoft.graph.user' : '#microsoft.graph.group'
            displayName = $object.DisplayName; mail = $object.Mail; userPrincipalName = $object.UserPrincipalName } }
    }
}

function Add-GraphMember($Tenant, $Owner, [string]$Id, $Cmdlet) {
    $object = Get-GraphItem @($Tenant.Users, $Tenant.Groups) $Id
    if ($null -eq $object -or -not $Cmdlet.ShouldProcess($Owner.DisplayName, "Add member $Id")) { return }
    if (-not $Tenant.Members[$Owner.Id].Add($object.Id)) {
        Write-GraphBadRequest "One or more added object references already exist for the following modified properties: 'members'."
    }
}

# A non-member answers Graph's NotFound.
function Remove-GraphMember($Tenant, $Owner, [string]$Id, $Cmdlet) {
    if (-not ($Id -and $Tenant.Members[$Owner.Id].Contains($Id))) { return Get-GraphItem @() $Id }
    if ($Cmdlet.ShouldProcess($Owner.DisplayName, "Remove member $Id")) { [void]$Tenant.Members[$Owner.Id].Remove($Id) }
}

# Takes the object out of the table and out of every group and role.
function Remove-GraphItem($Tenant, $Table, $Item) {
    $Table.Remove($Item.Id)
    foreach ($members in Get-GraphValues $Tenant.Members) { [void]$members.Remove($Item.Id) }
}

# Users

function Get-MgUser {
    [CmdletBinding()]
    param([string]$UserId, [string]$Filter, [string]$Search, [string]$ConsistencyLevel, [int]$PageSize, [switch]$All)
    $tenant = Get-GraphTenant
    $found = if ($PSBoundParameters.ContainsKey('UserId')) { Get-GraphItem $tenant.Users $UserId }
        else { Select-GraphObject (Get-GraphValues $tenant.Users) $Filter $Search $PageSize -All:$All }
    $found | ForEach-Object { [pscustomobject]$_ }
}

function New-MgUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$DisplayName, [string]$GivenName, [string]$Surname, [string]$UserPrincipalName, [string]$MailNickname,
        [switch]$AccountEnabled, [hashtable]$PasswordProfile, [string]$JobTitle, [string]$Department, [string]$OfficeLocation,
        [string]$FaxNumber, [string]$Mail)
    $tenant = Get-GraphTenant
    if (-not ($DisplayName -and $UserPrincipalName -and $MailNickname -and $PasswordProfile.Password)) {
        return Write-GraphBadRequest 'A new user needs DisplayName, UserPrincipalName, MailNickname and PasswordProfile.'
    }
    if (Test-GraphUpnTaken $tenant $UserPrincipalName) { return }
    if (-not $PSCmdlet.ShouldProcess($UserPrincipalName)) { return }
    $user = New-GraphItem $PSBoundParameters $GraphUserFields
    $user.AccountEnabled = $AccountEnabled.IsPresent
    $user.AssignedLicenses = @()
    $tenant.Users[$user.Id] = $user
    [pscustomobject]$user
}

function Test-GraphUpnTaken($Tenant, [string]$UserPrincipalName) {
    if ((Get-GraphValues $Tenant.Users).Where({ $_.UserPrincipalName -eq $UserPrincipalName })) {
        Write-GraphBadRequest "Another object with the same value for property userPrincipalName already exists."
        $true
    }
}

function Update-MgUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$UserId, [string]$DisplayName, [string]$GivenName, [string]$Surname, [string]$UserPrincipalName,
        [string]$MailNickname, [switch]$AccountEnabled, [hashtable]$PasswordProfile, [string]$JobTitle, [string]$Department,
        [string]$OfficeLocation, [string]$FaxNumber, [string]$Mail)
    $tenant = Get-GraphTenant
    $user = Get-GraphItem $tenant.Users $UserId
    if ($null -eq $user) { return }
    if ($UserPrincipalName -and $UserPrincipalName -ne $user.UserPrincipalName -and (Test-GraphUpnTaken $tenant $UserPrincipalName)) { return }
    if ($PSCmdlet.ShouldProcess($UserId)) { Set-GraphValues $user $PSBoundParameters $GraphUserFields }
}

# The user goes to the deleted items.
function Remove-MgUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$UserId)
    $tenant = Get-GraphTenant
    $user = Get-GraphItem $tenant.Users $UserId
    if ($null -eq $user -or -not $PSCmdlet.ShouldProcess($UserId)) { return }
    Remove-GraphItem $tenant $tenant.Users $user
    $user.DeletedDateTime = [datetime]::UtcNow
    $tenant.Deleted[$user.Id] = $user
}

# Licences: the user's AssignedLicenses, over the tenant's subscribed SKUs.

function Get-MgSubscribedSku {
    [CmdletBinding()]
    param([switch]$All)
    Select-GraphObject (Get-GraphTenant).Skus -All
}

function Get-MgUserLicenseDetail {
    [CmdletBinding()]
    param([string]$UserId)
    $tenant = Get-GraphTenant
    foreach ($licence in (Get-GraphItem $tenant.Users $UserId).AssignedLicenses) {
        $sku = $tenant.Skus.Where({ $_.SkuId -eq $licence.SkuId })[0]
        [pscustomobject]@{ SkuId = $sku.SkuId; SkuPartNumber = $sku.SkuPartNumber; ServicePlans = @(foreach ($plan in $sku.ServicePlans) {
            $status = $licence.DisabledPlans -contains $plan.ServicePlanId ? 'Disabled' : $plan.ProvisioningStatus
            [pscustomobject]@{ ServicePlanId = $plan.ServicePlanId; ServicePlanName = $plan.ServicePlanName; AppliesTo = $plan.AppliesTo; ProvisioningStatus = $status }
        }) }
    }
}

function Set-MgUserLicense {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$UserId, [hashtable[]]$AddLicenses, [string[]]$RemoveLicenses)
    $tenant = Get-GraphTenant
    $user = Get-GraphItem $tenant.Users $UserId
    if ($null -eq $user) { return }
    foreach ($skuId in @($AddLicenses.SkuId) + @($RemoveLicenses)) {
        if ($skuId -and -not $tenant.Skus.Where({ $_.SkuId -eq $skuId })) { return Write-GraphBadRequest "Subscription with SKU $skuId does not exist." }
    }
    foreach ($skuId in $RemoveLicenses) {
        if (-not $user.AssignedLicenses.Where({ $_.SkuId -eq $skuId })) { return Write-GraphBadRequest 'User does not have a corresponding license.' }
    }
    if (-not $PSCmdlet.ShouldProcess($UserId)) { return }
    $kept = $user.AssignedLicenses.Where({ $_.SkuId -notin $RemoveLicenses -and $_.SkuId -notin $AddLicenses.SkuId })
    $user.AssignedLicenses = @($kept) + @(foreach ($licence in $AddLicenses) {
        [pscustomobject]@{ SkuId = "$($licence.SkuId)"; DisabledPlans = @(foreach ($plan in $licence.DisabledPlans) { "$plan" }) }
    })
    [pscustomobject]$user
}

# Groups

function Get-MgGroup {
    [CmdletBinding()]
    param([string]$GroupId, [string]$Filter, [string]$Search, [int]$PageSize, [switch]$All)
    $tenant = Get-GraphTenant
    $found = if ($PSBoundParameters.ContainsKey('GroupId')) { Get-GraphItem $tenant.Groups $GroupId }
        else { Select-GraphObject (Get-GraphValues $tenant.Groups) $Filter $Search $PageSize -All:$All }
    $found | ForEach-Object { [pscustomobject]$_ }
}

function New-MgGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$DisplayName, [string]$Description, [string]$MailNickname, [switch]$MailEnabled, [switch]$SecurityEnabled, [string[]]$GroupTypes)
    $tenant = Get-GraphTenant
    if (-not ($DisplayName -and $MailNickname)) { return Write-GraphBadRequest 'A new group needs DisplayName and MailNickname.' }
    if (-not $PSCmdlet.ShouldProcess($DisplayName)) { return }
    $group = New-GraphItem $PSBoundParameters $GraphGroupFields
    $group.MailEnabled, $group.SecurityEnabled = $MailEnabled.IsPresent, $SecurityEnabled.IsPresent
    $tenant.Groups[$group.Id] = $group
    Add-GraphMemberSet $tenant $group.Id
    [pscustomobject]$group
}

function Update-MgGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$GroupId, [string]$DisplayName, [string]$Description, [string]$MailNickname, [switch]$MailEnabled, [switch]$SecurityEnabled, [string[]]$GroupTypes)
    $group = Get-GraphItem (Get-GraphTenant).Groups $GroupId
    if ($null -ne $group -and $PSCmdlet.ShouldProcess($GroupId)) { Set-GraphValues $group $PSBoundParameters $GraphGroupFields }
}

function Remove-MgGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$GroupId)
    $tenant = Get-GraphTenant
    $group = Get-GraphItem $tenant.Groups $GroupId
    if ($null -eq $group -or -not $PSCmdlet.ShouldProcess($GroupId)) { return }
    Remove-GraphItem $tenant $tenant.Groups $group
    $tenant.Members.Remove($group.Id)
}

function Get-MgGroupMember {
    [CmdletBinding()]
    param([string]$GroupId, [switch]$All)
    $tenant = Get-GraphTenant
    $group = Get-GraphItem $tenant.Groups $GroupId
    if ($null -ne $group) { Get-GraphMember $tenant $group }
}

function New-MgGroupMember {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$GroupId, [string]$DirectoryObjectId)
    $tenant = Get-GraphTenant
    $group = Get-GraphItem $tenant.Groups $GroupId
    if ($null -ne $group) { Add-GraphMember $tenant $group $DirectoryObjectId $PSCmdlet }
}

function Remove-MgGroupMemberByRef {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$GroupId, [string]$DirectoryObjectId)
    $tenant = Get-GraphTenant
    $group = Get-GraphItem $tenant.Groups $GroupId
    if ($null -ne $group) { Remove-GraphMember $tenant $group $DirectoryObjectId $PSCmdlet }
}

# Directory roles

function Get-MgDirectoryRole {
    [CmdletBinding()]
    param([string]$DirectoryRoleId, [string]$Filter, [int]$PageSize)
    $tenant = Get-GraphTenant
    if ($PSBoundParameters.ContainsKey('DirectoryRoleId')) { return Get-GraphItem $tenant.Roles $DirectoryRoleId }
    Select-GraphObject (Get-GraphValues $tenant.Roles) $Filter -PageSize $PageSize
}

function Get-MgDirectoryRoleMember {
    [CmdletBinding()]
    param([string]$DirectoryRoleId, [switch]$All)
    $tenant = Get-GraphTenant
    $role = Get-GraphItem $tenant.Roles $DirectoryRoleId
    if ($null -ne $role) { Get-GraphMember $tenant $role }
}

# The member is named by its URL, .../directoryObjects/<id>.
function New-MgDirectoryRoleMemberByRef {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$DirectoryRoleId, [string]$OdataId)
    $tenant = Get-GraphTenant
    $role = Get-GraphItem $tenant.Roles $DirectoryRoleId
    if ($null -ne $role) { Add-GraphMember $tenant $role ($OdataId -replace '^.*/directoryObjects/') $PSCmdlet }
}

function Remove-MgDirectoryRoleMemberByRef {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$DirectoryRoleId, [string]$DirectoryObjectId)
    $tenant = Get-GraphTenant
    $role = Get-GraphItem $tenant.Roles $DirectoryRoleId
    if ($null -ne $role) { Remove-GraphMember $tenant $role $DirectoryObjectId $PSCmdlet }
}

# Deleted items: the one request the code sends lists the deleted users.

function Invoke-MgGraphRequest {
    [CmdletBinding()]
    param([string]$Uri, [string]$Method = 'GET')
    if ($Method -ne 'GET' -or $Uri -notmatch '/directory/deletedItems/microsoft\.graph\.user$') {
        return Write-GraphBadRequest "Unsupported request: $Method $Uri."
    }
    @{ value = @(Get-GraphValues (Get-GraphTenant).Deleted | ForEach-Object {
        @{ id = $_.Id; displayName = $_.DisplayName; userPrincipalName = $_.UserPrincipalName; deletedDateTime = $_.DeletedDateTime }
    }) }
}

function Remove-MgDirectoryDeletedItem {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$DirectoryObjectId)
    $tenant = Get-GraphTenant
    $item = Get-GraphItem $tenant.Deleted $DirectoryObjectId
    if ($null -ne $item -and $PSCmdlet.ShouldProcess($DirectoryObjectId)) { $tenant.Deleted.Remove($item.Id) }
}
