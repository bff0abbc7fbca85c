# Stand-in for AdminIN's health snapshot (snapshot.ps1), not the real one: a read-only look at
# this machine, printed as one JSON object on one line: host name, OS, uptime, free space of the
# root (or system) drive, and the time it was taken. It changes nothing.
$ErrorActionPreference = 'Stop'
$root = [IO.Path]::GetPathRoot([Environment]::SystemDirectory)
if (-not $root) { $root = '/' }
$snapshot = [ordered]@{
    host = [Environment]::MachineName
    os = [Runtime.InteropServices.RuntimeInformation]::OSDescription
    uptime_s = [long][Math]::Floor((Get-Uptime).TotalSeconds)
    disk_root = $root
    disk_free_bytes = [IO.DriveInfo]::new($root).AvailableFreeSpace
    time = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ', [Globalization.CultureInfo]::InvariantCulture)
}
ConvertTo-Json -InputObject $snapshot -Compress
