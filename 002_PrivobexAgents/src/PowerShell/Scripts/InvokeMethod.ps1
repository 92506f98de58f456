# Runs a serialized method call in the hosted agent environment loaded from rootPath\Agent\bin and
# outputs the base64 response.
param([string]$rootPath, [byte[]]$serializedCall, [string]$timeoutTimeSpan)
Add-Type -LiteralPath ([System.IO.Path]::Combine($rootPath, 'Agent', 'bin', 'Privobex.Agents.dll'))
[Privobex.Agents.PowerShell.Hosting.PowerShellAgentEnvironment]::Initialize($rootPath, $timeoutTimeSpan)
[Privobex.Agents.PowerShell.Hosting.PowerShellAgentEnvironment]::InvokeMethod($serializedCall)
