/*
 * Holds the signed-in user's identity, plan and an in-memory token counter as process-wide static
 * state. Login copies fields from a LoginResponseDto and Logout nulls them, and both first clear
 * NotificationService.CurrentNotifications. The plan string decides IsPro and IsEnterprise. Those
 * pick TokenLimit, and TokenUsagePercent divides SessionTokenUsage by that limit.
 */
using System;

namespace Captain_EPM_Addin.Core
{
    public static class CaptainSession
    {
        public static bool IsLoggedIn { get; private set; } = false;
        public static string Email { get; private set; }
        public static string Role { get; private set; }
        public static string LicenseKey { get; private set; }
        public static string TenantId { get; private set; }
        public static string TenantName { get; private set; }
        public static string Plan { get; private set; }
        public static string FirstName { get; private set; }
        public static string LastName { get; private set; }

        // Session tokens tracker (in-memory only)
        public static long SessionTokenUsage { get; set; } = 0;
        /// <summary>
        /// Raised by IncrementTokens after the counter is updated, so handlers read the new total.
        /// </summary>
        public static event System.Action OnTokenUsed;
        /// <summary>
        /// Enterprise is checked before Pro, so a plan naming both gets 2,000,000. Pro, or an empty
        /// plan (which IsPro counts as Pro), gets 500,000, and anything else gets 100,000.
        /// </summary>
        public static long TokenLimit
        {
            get
            {
                if (IsEnterprise) return 2000000;
                if (IsPro) return 500000;
                return 100000;
            }
        }

        public static double TokenUsagePercent
        {
            get
            {
                if (TokenLimit <= 0) return 0;
                // Rounded to one decimal: 1,234 used of a 100,000 limit gives 1.234, returned as
                // 1.2.
                return Math.Round((double)SessionTokenUsage / (double)TokenLimit * 100, 1);
            }
        }

        public static DateTime TokenResetDate
        {
            get
            {
                DateTime now = DateTime.Now;
                // Midnight on the first day of next month, local time; in December AddMonths rolls
                // over to January of the following year.
                return new DateTime(now.Year, now.Month, 1).AddMonths(1);
            }
        }

        public static DateTime TokenResetTime { get; set; } = DateTime.Now;

        public static void IncrementTokens(long count)
        {
            // There is no limit check here, so usage can exceed TokenLimit, and Logout does not
            // reset the counter.
            SessionTokenUsage += count;
            OnTokenUsed?.Invoke();
        }

        public static bool IsPro
        {
            get
            {
                if (string.IsNullOrEmpty(Plan)) return true; // Default legacy fallback
                return Plan.IndexOf("Pro", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static bool IsEnterprise
        {
            get
            {
                if (string.IsNullOrEmpty(Plan)) return false;
                return Plan.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static string DisplayName
        {
            get
            {
                string full = (FirstName + " " + LastName).Trim();
                // With both names null the concatenation is a single space, which Trim empties, so
                // Email is returned.
                return string.IsNullOrEmpty(full) ? Email : full;
            }
        }

        public static void Login(LoginResponseDto user)
        {
            // A null response is ignored, leaving any previous session values unchanged.
            if (user == null) return;
            IsLoggedIn = true;
            NotificationService.CurrentNotifications.Clear();
            Email = user.Email;
            Role = user.Role;
            LicenseKey = user.LicenseKey;
            TenantId = user.TenantId;
            TenantName = user.TenantName;
            // Takes the first non-empty value of Plan, then Features, then LicenseType; if all are
            // empty, the result is null or empty, which IsPro treats as Pro.
            Plan = !string.IsNullOrEmpty(user.Plan) ? user.Plan : (!string.IsNullOrEmpty(user.Features) ? user.Features : user.LicenseType);
            FirstName = user.FirstName;
            LastName = user.LastName;
        }

        public static void Logout()
        {
            IsLoggedIn = false;
            NotificationService.CurrentNotifications.Clear();
            Email = null;
            Role = null;
            LicenseKey = null;
            TenantId = null;
            TenantName = null;
            Plan = null;
            FirstName = null;
            LastName = null;
        }
    }
}
