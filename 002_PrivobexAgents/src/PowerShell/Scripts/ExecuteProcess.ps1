# Starts a process, outputs its id, reports its output lines as warnings prefixed O: (standard
# output) or E: (standard error), and outputs its exit code when it ends.
param([string]$fileName, [string]$arguments, [string]$workingDirectory)
$startInfo = New-Object System.Diagnostics.ProcessStartInfo($fileName, $arguments)
$startInfo.WorkingDirectory = $workingDirectory
$startInfo.UseShellExecute = $false
$startInfo.RedirectStandardOutput = $true
$startInfo.RedirectStandardError = $true
$process = [System.Diagnostics.Process]::Start($startInfo)
$process.Id
$out = $process.StandardOutput.ReadLineAsync()
$err = $process.StandardError.ReadLineAsync()
while ($null -ne $out -or $null -ne $err) {
    $waiting = $true
    if ($null -ne $out -and $out.IsCompleted) {
        $waiting = $false
        if ($null -eq $out.Result) { $out = $null } else { Write-Warning ('O:' + $out.Result); $out = $process.StandardOutput.ReadLineAsync() }
    }
    if ($null -ne $err -and $err.IsCompleted) {
        $waiting = $false
        if ($null -eq $err.Result) { $err = $null } else { Write-Warning ('E:' + $err.Result); $err = $process.StandardError.ReadLineAsync() }
    }
    if ($waiting) { Start-Sleep -Milliseconds 20 }
}
$process.WaitForExit()
$process.ExitCode
