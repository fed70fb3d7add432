/*
 * Opens AuditLogForm non-modally on the connected EPM session; before Connect, RequireSession's
 * error is shown instead.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 8, "Audit Log")]
        public void OnAuditLog(IRibbonControl control) => Run("Audit Log", () => new AuditLogForm(RequireSession()).Show());
    }
}
