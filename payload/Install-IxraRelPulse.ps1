# Example payload for the README: it stands in for the product's own install script, which is not part of this code.
Write-Output "Install-IxraRelPulse.ps1 running from $PSScriptRoot"
exit 0
