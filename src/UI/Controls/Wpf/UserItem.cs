/*
 * Holds one user row for display, with two flags derived from its text fields.
 */
using Captain_EPM_Addin.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.CompilerServices;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public class UserItem
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LastLogin { get; set; }
        public DateTime? ParsedLastLogin { get; set; }
        public string Roles { get; set; }
        public string Groups { get; set; }
        public string Status { get; set; }

        public bool IsInactive => Status == "Inactive";
        /// <summary>
        /// Counts only Active users whose LastLogin is exactly Never; an Inactive user who never
        /// logged in is not flagged.
        /// </summary>
        public bool IsNeverLoggedIn => LastLogin == "Never" && Status == "Active";
    }
}
