# Creates the Azure AD application SytemexAzureApp with a secret (AzureOperations.CreateAzureApplicationWithScript)
# and writes its credentials to azureauth.properties (subscription, client, key, tenant).
# Arguments: Azure user name, password, folder for azureauth.properties.
# Needs Windows PowerShell with the Az modules.
param([string]$UserName, [string]$Password, [string]$OutputFolder)

$ErrorActionPreference = "Stop"
try {
    $credential = New-Object System.Management.Automation.PSCredential($UserName, (ConvertTo-SecureString $Password -AsPlainText -Force))
    $context = (Connect-AzAccount -Credential $credential).Context
    $servicePrincipal = New-AzADServicePrincipal -DisplayName "SytemexAzureApp"
    $status = @("status=success", "subscription=$($context.Subscription.Id)", "client=$($servicePrincipal.AppId)",
        "key=$($servicePrincipal.PasswordCredentials.SecretText)", "tenant=$($context.Tenant.Id)")
}
catch {
    $status = @("status=failed", "message=" + ($_.Exception.Message -replace "\r?\n", " "))
}
Set-Content -Path (Join-Path $OutputFolder "azureauth.properties") -Value $status
