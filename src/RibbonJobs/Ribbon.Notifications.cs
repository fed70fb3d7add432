/*
 * The Data group's eighth button opens NotificationForm non-modally; it takes no session, so it
 * works before Connect.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Data", 8, "Notifications")]
        public void OnNotifications(IRibbonControl control) => Run("Notifications", () => new NotificationForm().Show());
    }
}
