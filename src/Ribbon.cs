using System;
using Captain_EPM_Addin.Core;
using CaptainEPM.Licensing;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    /// <summary>
    /// The add-in's ribbon. Its static state is the connection the rest of the add-in reads: the
    /// EPM session and application chosen at Connect, the Captain tenant and the licence service.
    /// </summary>
    public partial class Ribbon
    {
        private static IRibbonUI _ribbonUI;

        public static EpmClient CurrentSession { get; set; }
        public static string CurrentAppName { get; set; }
        public static string CurrentTenantId { get; set; }
        public static ILicenseService LicenseService { get; set; } = new LicenseService();

        public static void InvalidateRibbon()
        {
            _ribbonUI?.Invalidate();
        }

        /// <summary>
        /// The signed-in Captain email first, then the EPM session's user name, otherwise an empty
        /// string (the order DashboardService.GetMyDashboardsAsync documents).
        /// </summary>
        public static string GetCurrentUserIdentity()
        {
            if (CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email))
                return CaptainSession.Email;
            return CurrentSession?.Username ?? "";
        }
    }
}
