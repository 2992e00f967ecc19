# Assigns a role on a resource group to an Azure AD application (AzureOperations.AssignAzRole).
# Arguments: application id, tenant id, application secret, id of the application that gets the role,
# resource group, role name, folder for assignRoleStatus.properties.
# Needs Windows PowerShell with the Az modules.
param([string]$ClientId, [string]$TenantId, [string]$AppKey, [string]$AssigneeApplicationId,
    [string]$ResourceGroup, [string]$RoleName, [string]$OutputFolder)

$ErrorActionPreference = "Stop"
try {
    $credential = New-Object System.Management.Automation.PSCredential($ClientId, (ConvertTo-SecureString $AppKey -AsPlainText -Force))
    Connect-AzAccount -ServicePrincipal -Credential $credential -Tenant $TenantId | Out-Null
    New-AzRoleAssignment -ApplicationId $AssigneeApplicationId -ResourceGroupName $ResourceGroup -RoleDefinitionName $RoleName | Out-Null
    $status = @("status=success", "resourceGroup=$ResourceGroup", "roleName=$RoleName")
}
catch {
    $status = @("status=failed", "message=" + ($_.Exception.Message -replace "\r?\n", " "))
}
Set-Content -Path (Join-Path $OutputFolder "assignRoleStatus.properties") -Value $status
