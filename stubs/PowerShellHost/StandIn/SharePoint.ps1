# Stand-in for SharePoint Online: the site group cmdlets over $StandInDirectory['SharePoint'], a table of
# sites by URL, each with its groups in order of creation. Any site URL names a site: it starts empty.

function Get-SPOStandInSite([string]$Site) {
    $sites = $StandInDirectory['SharePoint']
    if ($null -eq $sites) { $sites = $StandInDirectory['SharePoint'] = [hashtable]::Synchronized(@{}) }
    $key = $Site.TrimEnd('/')
    if (-not $sites.ContainsKey($key)) { $sites[$key] = [System.Collections.Generic.List[object]]::new() }
    , $sites[$key]
}

# The group of the site by name, or an error in SharePoint's wording.
function Find-SPOStandInGroup([string]$Site, [string]$Name) {
    $group = (Get-SPOStandInSite $Site).Where({ $_.LoginName -eq $Name }, 'First')
    if ($group.Count -eq 0) { Write-Error -Message 'Group cannot be found.' -Category ObjectNotFound; return }
    $group[0]
}

function Test-SPOStandInNameFree([string]$Site, [string]$Name) {
    if ((Get-SPOStandInSite $Site).Where({ $_.LoginName -eq $Name }).Count -eq 0) { return $true }
    Write-Error -Message 'The specified name is already in use.' -Category ResourceExists
    $false
}

function ConvertTo-SPOStandInOutput($Group) {
    [pscustomobject]@{
        LoginName = $Group.LoginName; Title = $Group.Title
        OwnerLoginName = $Group.OwnerLoginName; OwnerTitle = $Group.OwnerTitle
        Users = @($Group.Users); Roles = @($Group.Roles)
    }
}

function New-SPOSiteGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Site, [Parameter(Mandatory)][string]$Group, [Parameter(Mandatory)][string[]]$PermissionLevels)
    if (-not (Test-SPOStandInNameFree $Site $Group) -or -not $PSCmdlet.ShouldProcess($Group)) { return }
    $new = [pscustomobject]@{
        LoginName = $Group; Title = $Group; OwnerLoginName = $null; OwnerTitle = $null
        Users = [System.Collections.Generic.List[string]]::new()
        Roles = [System.Collections.Generic.List[string]]::new($PermissionLevels)
    }
    (Get-SPOStandInSite $Site).Add($new)
    ConvertTo-SPOStandInOutput $new
}

function Get-SPOSiteGroup {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Site, [string]$Group, [int]$Limit = 200)
    if ($Group) { $found = Find-SPOStandInGroup $Site $Group; if ($found) { ConvertTo-SPOStandInOutput $found }; return }
    (Get-SPOStandInSite $Site) | Select-Object -First $Limit | ForEach-Object { ConvertTo-SPOStandInOutput $_ }
}

function Set-SPOSiteGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Site, [Parameter(Mandatory)][string]$Identity, [string]$Name, [string]$Owner,
        [string[]]$PermissionLevelsToAdd, [string[]]$PermissionLevelsToRemove)
    $group = Find-SPOStandInGroup $Site $Identity
    if (-not $group -or -not $PSCmdlet.ShouldProcess($Identity)) { return }
    if ($Name) {
        if ($Name -ne $group.LoginName -and -not (Test-SPOStandInNameFree $Site $Name)) { return }
        $group.LoginName = $group.Title = $Name
    }
    if ($Owner) { $group.OwnerLoginName = $group.OwnerTitle = $Owner }
    foreach ($level in $PermissionLevelsToAdd) { if ($group.Roles -notcontains $level) { $group.Roles.Add($level) } }
    [void]$group.Roles.RemoveAll({ param($r) $PermissionLevelsToRemove -contains $r })
    ConvertTo-SPOStandInOutput $group
}

function Remove-SPOSiteGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Site, [Parameter(Mandatory)][string]$Identity)
    $group = Find-SPOStandInGroup $Site $Identity
    if ($group -and $PSCmdlet.ShouldProcess($Identity)) { [void](Get-SPOStandInSite $Site).Remove($group) }
}

function Add-SPOUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Site, [Parameter(Mandatory)][string]$Group, [Parameter(Mandatory)][string]$LoginName)
    $found = Find-SPOStandInGroup $Site $Group
    if ($found -and $found.Users -notcontains $LoginName -and $PSCmdlet.ShouldProcess($LoginName)) { $found.Users.Add($LoginName) }
}

# Without -Group the user leaves every group of the site; a user in none of them cannot be found.
function Remove-SPOUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Site, [Parameter(Mandatory)][string]$LoginName, [string]$Group)
    if ($Group) { $groups = @(Find-SPOStandInGroup $Site $Group); if ($groups.Count -eq 0) { return } }
    else { $groups = Get-SPOStandInSite $Site }
    $member = @($groups).Where({ $_.Users -contains $LoginName })
    if ($member.Count -eq 0) { Write-Error -Message 'User cannot be found.' -Category ObjectNotFound; return }
    if ($PSCmdlet.ShouldProcess($LoginName)) { foreach ($each in $member) { [void]$each.Users.RemoveAll({ param($u) $u -eq $LoginName }) } }
}
