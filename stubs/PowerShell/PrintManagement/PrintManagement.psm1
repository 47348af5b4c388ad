# Stand-in for Windows' PrintManagement module: Get-Printer and Get-PrinterPort, read from CUPS,
# which stands in for the Windows spooler. A queue's port is named after its device's host.

function Get-CupsQueue {
    foreach ($line in (lpstat -v 2>$null)) {
        if ($line -match '^device for (.+?): (.+)$') {
            [pscustomobject]@{ Name = $Matches[1]; Host = ([Uri]$Matches[2]).Host }
        }
    }
}

function Get-PrinterPort {
    [CmdletBinding()]
    param([string]$Name)
    $ports = Get-CupsQueue | Sort-Object Host -Unique | ForEach-Object {
        [pscustomobject]@{ Name = 'IP_' + $_.Host; Description = 'Standard TCP/IP Port'; PrinterHostAddress = $_.Host }
    }
    if (-not $Name) { return $ports }
    $port = $ports | Where-Object Name -eq $Name
    if (-not $port) { Write-Error "No printer port named $Name." }
    $port
}

function Get-Printer {
    [CmdletBinding()]
    param()
    Get-CupsQueue | ForEach-Object {
        $model = "$(lpoptions -p $_.Name 2>$null)" -replace ".*printer-make-and-model='([^']*)'.*", '$1'
        [pscustomobject]@{ Name = $_.Name; DriverName = $model; PortName = 'IP_' + $_.Host; PrinterStatus = 'Normal'; Shared = $false }
    }
}

Export-ModuleMember -Function Get-Printer, Get-PrinterPort
