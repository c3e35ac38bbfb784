# Installs the app package extracted to [SCRIPT_DIR].
$package = Get-ChildItem -Path '[SCRIPT_DIR]' -Filter '*.msix*' -Recurse -File | Select-Object -First 1
if (-not $package) { throw 'No app package found in [SCRIPT_DIR]' }
Add-AppxPackage -Path $package.FullName -ForceApplicationShutdown
