# Queued by RenvoLix (MapPackageManager): waits until GTA V and RAGE Plugin Hook have exited, then
# has OpenIV open the postal map package and, once that install window closes, the HUD fix package.
param(
    [Parameter(Mandatory = $true)][string]$PostalMapPath,
    [Parameter(Mandatory = $true)][string]$HudFixPath
)

foreach ($package in @($PostalMapPath, $HudFixPath)) {
    if (-not (Test-Path -LiteralPath $package)) {
        Write-Error "Map package not found: $package"
        exit 1
    }
}

# Packages can only be installed while the game files are not in use.
while (Get-Process -Name 'GTA5', 'RAGEPluginHook' -ErrorAction SilentlyContinue) {
    Start-Sleep -Seconds 2
}

# .oiv packages open in OpenIV's package installer; -Wait keeps the two installs in order.
foreach ($package in @($PostalMapPath, $HudFixPath)) {
    Start-Process -FilePath $package -Wait
}
