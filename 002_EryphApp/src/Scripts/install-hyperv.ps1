# Enables Hyper-V with its management tools; the restart it needs is left to the user.
Write-Progress -Activity 'Hyper-V' -Status 'Enabling Hyper-V' -PercentComplete 10
Enable-WindowsOptionalFeature -Online -FeatureName Microsoft-Hyper-V -All -NoRestart -ErrorAction Stop | Out-Null
Write-Progress -Activity 'Hyper-V' -Status 'Hyper-V enabled' -PercentComplete 100
Write-Information 'Hyper-V is enabled. Restart Windows to complete the installation.'
