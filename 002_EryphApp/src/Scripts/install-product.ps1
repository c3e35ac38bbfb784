# Downloads a release archive and unpacks it into the product's folder.
param($Url, $Destination)
$archive = Join-Path ([IO.Path]::GetTempPath()) ([IO.Path]::GetRandomFileName() + '.zip')
Write-Progress -Activity 'Download' -Status $Url -PercentComplete 10
Invoke-WebRequest -Uri $Url -OutFile $archive -UseBasicParsing -ErrorAction Stop
Write-Progress -Activity 'Unpack' -Status $Destination -PercentComplete 60
New-Item -ItemType Directory -Path $Destination -Force | Out-Null
Expand-Archive -Path $archive -DestinationPath $Destination -Force -ErrorAction Stop
Remove-Item $archive -Force
Write-Progress -Activity 'Unpack' -Status 'Done' -PercentComplete 100
Write-Information "Installed to $Destination"
