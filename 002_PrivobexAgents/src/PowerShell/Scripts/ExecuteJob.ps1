# Runs a serialized remote job in the hosted agent environment loaded from rootPath\Agent\bin,
# reports the data it posts as warnings prefixed J:, and outputs its base64 result.
param([string]$rootPath, [string]$jobType, [byte[]]$serializedJob, [string]$timeoutTimeSpan)
Add-Type -LiteralPath ([System.IO.Path]::Combine($rootPath, 'Agent', 'bin', 'Privobex.Agents.dll'))
[Privobex.Agents.PowerShell.Hosting.PowerShellAgentEnvironment]::Initialize($rootPath, $timeoutTimeSpan)
$job = [Privobex.Agents.PowerShell.Hosting.PowerShellAgentEnvironment]::CreateJob($jobType, $serializedJob)
try {
    [void](Register-ObjectEvent -InputObject $job -EventName DataAvailable -SourceIdentifier JobData)
    $job.Start()
    while (-not $job.HasCompleted) {
        foreach ($e in @(Get-Event -SourceIdentifier JobData -ErrorAction SilentlyContinue)) {
            Write-Warning ('J:' + $e.SourceEventArgs.Data)
            Remove-Event -EventIdentifier $e.EventIdentifier
        }
        Start-Sleep -Milliseconds 20
    }
    $job.Result
}
finally {
    Unregister-Event -SourceIdentifier JobData -ErrorAction SilentlyContinue
    $job.Dispose()
}
