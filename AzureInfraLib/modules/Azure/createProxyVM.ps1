# Creates the proxy VM from a marketplace image in a virtual network (AzureOperations.CreateAzureVMWithScript).
# Arguments: application id, application secret, tenant id, resource group, location, VM name, publisher,
# offer, sku, version, image name, product name, OS type, VM user name, VM password, virtual network,
# VM size, subscription id, folder for azureProxyVMStatus.properties.
# The image is named by publisher, offer, sku and version; image name, product name and OS type are not needed for it.
# Needs Windows PowerShell with the Az modules.
param([string]$ApplicationId, [string]$SecretKey, [string]$TenantId, [string]$ResourceGroup, [string]$Location,
    [string]$VMName, [string]$PublisherName, [string]$OfferName, [string]$SkuName, [string]$Version,
    [string]$ImageName, [string]$ProductName, [string]$OsType, [string]$VMUsername, [string]$VMPassword,
    [string]$VirtualNetwork, [string]$VMSize, [string]$SubscriptionId, [string]$OutputFolder)

$ErrorActionPreference = "Stop"
try {
    $credential = New-Object System.Management.Automation.PSCredential($ApplicationId, (ConvertTo-SecureString $SecretKey -AsPlainText -Force))
    Connect-AzAccount -ServicePrincipal -Credential $credential -Tenant $TenantId -Subscription $SubscriptionId | Out-Null
    $vmCredential = New-Object System.Management.Automation.PSCredential($VMUsername, (ConvertTo-SecureString $VMPassword -AsPlainText -Force))
    $vm = New-AzVM -ResourceGroupName $ResourceGroup -Location $Location -Name $VMName -Credential $vmCredential `
        -Image "${PublisherName}:${OfferName}:${SkuName}:${Version}" -VirtualNetworkName $VirtualNetwork -Size $VMSize
    $status = @("status=success", "vmName=$($vm.Name)", "vmId=$($vm.VmId)", "resourceGroup=$ResourceGroup",
        "location=$($vm.Location)", "vmSize=$VMSize", "virtualNetwork=$VirtualNetwork", "subscriptionId=$SubscriptionId",
        "fqdn=$($vm.FullyQualifiedDomainName)")
}
catch {
    $status = @("status=failed", "message=" + ($_.Exception.Message -replace "\r?\n", " "))
}
Set-Content -Path (Join-Path $OutputFolder "azureProxyVMStatus.properties") -Value $status
