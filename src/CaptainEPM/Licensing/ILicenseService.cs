/*
 * Defines the licensing contract: read-only properties report the current key, expiry date,
 * features and tenant, while async methods validate, activate (optionally with a message) or
 * deactivate a license.
 */
using System;
using Captain_EPM_Addin.Core;

using System.Threading.Tasks;

namespace CaptainEPM.Licensing
{
    public interface ILicenseService
    {
        bool IsLicensed { get; }
        string CurrentLicenseKey { get; }
        DateTime ExpirationDate { get; }
        string Features { get; }
        string TenantName { get; }
        string TenantId { get; }
        Task<bool> ValidateLicenseAsync();
        Task<bool> ActivateLicenseAsync(string key);
        Task<(bool Success, string Message)> ActivateLicenseWithDetailsAsync(string key);
        void DeactivateLicense();
    }
}
