# Stand-in for AdminIN's engine (agent.ps1), not the real agent: a plain PowerShell 7 script that
# speaks the program's line protocol on stdin/stdout and the stand-in server's protocol over HTTPS
# (stubs/server/server.py), so that visits and lanes run here. Jobs are announced and reported
# done; only "snapshot" does real work (snapshot.ps1, read-only).
#   visit: -Hosted -Base B -Home H -ExeVer V -Knock K [-Back N]
#   lane:  -Hosted -Base B -Home H -ExeVer V -Sid S -Lane desktop|system -Caps "a,b" [-Purpose consent|check] [-Back N]
param(
    [switch]$Hosted,
    [string]$Base,
    # $Home is PowerShell's own read-only variable, so -Home binds to another name.
    [Alias('Home')][string]$WorkHome,
    [string]$ExeVer,
    [string]$Knock,
    [long]$Back = 0,
    [string]$Sid,
    [string]$Lane,
    [string]$Caps,
    [string]$Purpose
)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

$Utf8 = [Text.UTF8Encoding]::new($false)
$Out = [IO.StreamWriter]::new([Console]::OpenStandardOutput(), $Utf8)
$Out.AutoFlush = $true
$In = [IO.StreamReader]::new([Console]::OpenStandardInput(), $Utf8)

# Texts.Bye("lost") promises ten minutes without contact before the engine gives up.
$LostAfterS = 600
$RetryS = 3
$TaskName = 'AdminIN - retour visit'
$IsLane = $Sid -ne ''

# One HTTPS call. It runs in a thread job for the long-polls (so stdin is still read while the
# server holds the request) and directly for the short calls.
$CallBlock = {
    param([string]$Uri, [string]$Json, [int]$TimeoutSec)
    $ProgressPreference = 'SilentlyContinue'
    try {
        $code = 0
        $reply = Invoke-RestMethod -Method Post -Uri $Uri -Body $Json -TimeoutSec $TimeoutSec `
            -ContentType 'application/json; charset=utf-8' -SkipHttpErrorCheck `
            -StatusCodeVariable code -ErrorAction Stop
        @{ Status = [int]$code; Body = $reply; Error = '' }
    } catch {
        @{ Status = 0; Body = $null; Error = $_.Exception.Message }
    }
}

# One line each: a message that carries line breaks (an exception's, say) is kept on its line.
function Say([string]$line) { $Out.WriteLine(($line -replace '[\r\n]+', ' ')) }

function J($value) { ConvertTo-Json -InputObject $value -Compress -Depth 10 }

function Prop($o, [string]$name) {
    if ($null -ne $o -and $o.PSObject.Properties[$name]) { return $o.PSObject.Properties[$name].Value }
    return $null
}

# The sid and key (and lane) every call after the start carries, as the start of a JSON object;
# answers and results are appended as raw JSON so nothing in them is re-encoded.
function Who() {
    $s = '{"sid":' + (J $script:Sid) + ',"key":' + (J $script:Key)
    if ($IsLane) { $s += ',"lane":' + (J $Lane) }
    return $s
}

function Call([string]$path, [string]$json, [int]$timeoutSec = 20) {
    return & $CallBlock ($Base.TrimEnd('/') + $path) $json $timeoutSec
}

function ServerError($r) {
    $e = Prop $r.Body 'error'
    if ($r.Status -eq 0) { return 'server unreachable: ' + $r.Error }
    if ($e) { return [string]$e }
    return 'HTTP ' + $r.Status
}

function Leave([string]$reason, [string]$post = '') {
    if ($post -ne '' -and $script:Started) {
        $path = if ($IsLane) { '/l/bye' } else { '/v/bye' }
        $null = Call $path ((Who) + ',"reason":' + (J $post) + '}') 5
    }
    Say "@@bye $reason"
    exit 0
}

function SetState([string]$s) {
    $script:State = $s
    if (-not $IsLane) { Say "@@state $s" }
}

function Unreachable([string]$why) {
    if (-not $script:Down) {
        $script:Down = $true
        Say "server unreachable ($why): trying again every $RetryS s"
        if (-not $IsLane) { Say '@@state offline' }
    }
    if (((Get-Date) - $script:LastContact).TotalSeconds -ge $LostAfterS) { Leave 'lost' }
}

function Reachable() {
    $script:LastContact = Get-Date
    if ($script:Down) {
        $script:Down = $false
        Say 'server reachable again'
        if (-not $IsLane) { Say "@@state $script:State" }
    }
}

function Snapshot() {
    try {
        $text = (& (Join-Path $WorkHome 'snapshot.ps1') | Out-String).Trim()
        $null = ConvertFrom-Json -InputObject $text
        return $text
    } catch {
        return J ([ordered]@{ error = 'snapshot failed: ' + $_.Exception.Message })
    }
}

function RunJob($e) {
    $kind = [string](Prop $e 'kind')
    $id = [string](Prop $e 'id')
    Say ('@@job ' + (J ([ordered]@{ kind = $kind; id = $id })))
    $body = (Who) + ',"id":' + (J $id)
    if ($kind -eq 'snapshot') { $body += ',"result":' + (Snapshot) }
    else { Say "the stand-in engine has nothing to do for a job of kind $kind" }
    $path = if ($IsLane) { '/l/done' } else { '/v/done' }
    $r = Call $path ($body + '}')
    if ($r.Status -ne 200) { Say ("job $id not reported: " + (ServerError $r)) }
    Say ('@@done ' + (J ([ordered]@{ id = $id })))
}

function Offer($e) {
    $offer = [ordered]@{}
    foreach ($p in $e.PSObject.Properties) { if ($p.Name -ne 'what') { $offer[$p.Name] = $p.Value } }
    Say ('@@consent ' + (J $offer))
}

function Result([bool]$ok, [string]$err) {
    Say ('@@result ' + (J ([ordered]@{ ok = $ok; error = $err })))
}

# Every @@consent line gets exactly one @@result: the program counts them.
function Answer([string]$raw) {
    $parsed = $null
    try { $parsed = ConvertFrom-Json -InputObject $raw } catch { }
    if (-not $raw.TrimStart().StartsWith('{') -or -not ($parsed -is [Management.Automation.PSCustomObject])) {
        Result $false 'the answer is not a JSON object'
        return
    }
    if (-not $script:Started) { Result $false 'not connected to the server'; return }
    $path = if ($IsLane) { '/l/consent' } else { '/v/consent' }
    $r = Call $path ((Who) + ',"answer":' + $raw + '}') 30
    if ($r.Status -eq 200 -and (Prop $r.Body 'ok') -eq $true) { Result $true '' }
    else { Result $false (ServerError $r) }
}

function Restart($e) {
    $delay = [long](Prop $e 'delay_s')
    $until = [DateTimeOffset]::UtcNow.ToUnixTimeSeconds() + $delay + 3600
    $session = [ordered]@{ base = $Base; sid = $script:Sid }
    $root = $env:ADMININ_TEST_ROOT
    if ($root) {
        # In the test layout a scheduled task is a file named after it in <root>/Tasks.
        $tasks = Join-Path $root 'Tasks'
        $null = New-Item -ItemType Directory -Force -Path $tasks
        $task = [ordered]@{ name = $TaskName; trigger = 'logon'; args = '--back ' + ($Back + 1); base = $Base; until = $until }
        [IO.File]::WriteAllText((Join-Path $tasks $TaskName), (J $task) + "`n", $Utf8)
        $session.ret = [ordered]@{ way = 'task'; name = $TaskName; until = $until }
        Say "return task made: $TaskName"
    } else {
        Say 'no test root: the stand-in engine cannot make a Windows task, so no return is planned'
    }
    [IO.File]::WriteAllText((Join-Path $WorkHome 'session.json'), (J $session), $Utf8)
    Say ('@@restart ' + (J ([ordered]@{ delay_s = $delay })))
}

function OnEvent($e) {
    $what = [string](Prop $e 'what')
    switch ($what) {
        'accepted' { if (-not $IsLane) { SetState 'active' } }
        'refused'  { SetState 'ended'; Leave 'refused' }
        'expired'  { SetState 'ended'; Leave 'expired' }
        'end'      { if (-not $IsLane) { SetState 'ended' }; Leave 'closed' }
        'job'      { RunJob $e }
        'consent'  { Offer $e }
        'restart'  { if ($IsLane) { Say 'restart ignored on a lane' } else { Restart $e } }
        default    { Say "unknown event from the server: $what" }
    }
}

# After a restart: the saved visit is resumed, and its return task has done its work.
function ReturnDone() {
    $root = $env:ADMININ_TEST_ROOT
    if ($root) {
        $task = Join-Path (Join-Path $root 'Tasks') $TaskName
        if (Test-Path -LiteralPath $task) { Remove-Item -LiteralPath $task -Force; Say "return task removed: $TaskName" }
    }
    $file = Join-Path $WorkHome 'session.json'
    if (Test-Path -LiteralPath $file) {
        [IO.File]::WriteAllText($file, (J ([ordered]@{ base = $Base; sid = $script:Sid })), $Utf8)
    }
}

function OnStarted($body) {
    $script:Sid = [string](Prop $body 'sid')
    $script:Key = [string](Prop $body 'key')
    $script:Started = $true
    if ($Back -gt 0) { ReturnDone }
    Say ('@@pin ' + (Prop $body 'pin'))
    SetState 'pending'
}

# The request the loop makes next: the visit's start, a lane's check report, or a poll.
function NextRequest() {
    if (-not $IsLane -and -not $script:Started) {
        $start = [ordered]@{ knock = $Knock; exe_ver = $ExeVer }
        if ($Back -gt 0) { $start.back = $Back; $start.sid = $script:SavedSid }
        return @('/v/start', (J $start))
    }
    if ($Purpose -eq 'check') {
        if ($null -eq $script:Check) {
            Say '@@job {"kind":"snapshot","id":"check"}'
            $script:Check = Snapshot
            Say '@@done {"id":"check"}'
        }
        return @('/l/done', ((Who) + ',"id":"check","result":' + $script:Check + '}'))
    }
    # While the server is out of reach, the poll that tries again does not wait, so the way
    # back is seen at once.
    $wait = if ($script:Down) { ',"wait":0}' } else { '}' }
    if ($IsLane) { return @('/l/poll', ((Who) + $wait)) }
    return @('/v/poll', ((Who) + $wait))
}

function OnReply([string]$path, $r) {
    if ($r.Status -eq 0 -or $r.Status -ge 500) { Unreachable (ServerError $r); return $false }
    Reachable
    if ($r.Status -ne 200 -or (Prop $r.Body 'ok') -ne $true) {
        Say ("the server refused ${path}: " + (ServerError $r))
        Leave 'error'
    }
    switch ($path) {
        '/v/start' { OnStarted $r.Body }
        '/l/done' { Say 'check reported'; Leave 'closed' }
        default { foreach ($e in @(Prop $r.Body 'events')) { OnEvent $e } }
    }
    return $true
}

function OnInput($line) {
    if ($null -eq $line) { Leave 'gone' 'gone' }
    $line = $line.TrimEnd("`r")
    $cut = $line.IndexOf(' ')
    $verb = if ($cut -lt 0) { $line } else { $line.Substring(0, $cut) }
    $arg = if ($cut -lt 0) { '' } else { $line.Substring($cut + 1).Trim() }
    switch ($verb) {
        '@@stop' {
            $reason = if ($arg -eq 'quiet') { 'quiet' } else { 'stop' }
            if (-not $IsLane) { SetState 'stopping' }
            Leave 'stop' $reason
        }
        '@@consent' { Answer $arg }
        '@@busy' { Say "busy $arg" }
        '@@key' {
            if ($IsLane -and -not $script:Started) { $script:Key = $arg; $script:Started = $true }
            else { Say 'key ignored' }
        }
        default { Say "unknown line ignored: $verb" }
    }
}

try {
    if (-not $Hosted) { [Console]::Error.WriteLine('agent.ps1 (stand-in) runs only hosted by AdminIN: -Hosted'); exit 2 }
    $script:Started = $false
    $script:Key = ''
    $script:Down = $false
    $script:LastContact = Get-Date
    $script:State = 'connecting'
    $script:Check = $null
    $script:SavedSid = $null
    if ($IsLane) {
        $p = if ($Purpose) { $Purpose } else { 'help' }
        Say "stand-in engine ${ExeVer}: $Lane lane of $Sid, caps $Caps, purpose $p$(if ($Back -gt 0) { ", back $Back" })"
    } else {
        Say "stand-in engine ${ExeVer}: visit to $Base$(if ($Back -gt 0) { ", back $Back" })"
        if ($Back -gt 0) {
            try { $script:SavedSid = Prop (Get-Content -Raw -LiteralPath (Join-Path $WorkHome 'session.json') | ConvertFrom-Json) 'sid' }
            catch { Say ('no saved session to return to: ' + $_.Exception.Message) }
        }
        SetState 'connecting'
    }
    $keyDeadline = (Get-Date).AddSeconds(60)
    $job = $null
    $jobPath = ''
    $nextAt = Get-Date
    $read = $In.ReadLineAsync()
    while ($true) {
        $ready = $false
        try { $ready = $read.Wait(100) } catch { OnInput $null }
        if ($ready) {
            OnInput $read.Result
            $read = $In.ReadLineAsync()
        }
        if ($IsLane -and -not $script:Started) {
            if ((Get-Date) -gt $keyDeadline) { Say 'no @@key within 60 s'; Leave 'error' }
            continue
        }
        if ($null -eq $job -and (Get-Date) -ge $nextAt) {
            $req = NextRequest
            $jobPath = $req[0]
            $job = Start-ThreadJob -ScriptBlock $CallBlock -ArgumentList ($Base.TrimEnd('/') + $req[0]), $req[1], 30
        }
        if ($null -ne $job -and $job.State -in 'Completed', 'Failed', 'Stopped') {
            $r = Receive-Job -Job $job
            Remove-Job -Job $job -Force
            $job = $null
            if ($r -isnot [hashtable]) { $r = @{ Status = 0; Body = $null; Error = 'the call failed' } }
            $nextAt = if (OnReply $jobPath $r) { Get-Date } else { (Get-Date).AddSeconds($RetryS) }
        }
    }
} catch {
    Say ('engine error: ' + $_.Exception.Message)
    Say '@@bye error'
    exit 1
}
