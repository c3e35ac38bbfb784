# Installs the eryph PowerShell modules for the current user.
Write-Progress -Activity 'PowerShell modules' -Status 'Preparing' -PercentComplete 5
Install-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201 -Scope CurrentUser -Force -ErrorAction Stop | Out-Null
Write-Progress -Activity 'PowerShell modules' -Status 'Eryph.ComputeClient' -PercentComplete 30
Install-Module -Name Eryph.ComputeClient -Scope CurrentUser -Force -ErrorAction Stop
Write-Progress -Activity 'PowerShell modules' -Status 'Eryph.IdentityClient' -PercentComplete 65
Install-Module -Name Eryph.IdentityClient -Scope CurrentUser -Force -ErrorAction Stop
Write-Progress -Activity 'PowerShell modules' -Status 'Done' -PercentComplete 100
Write-Information 'The eryph PowerShell modules are installed.'
