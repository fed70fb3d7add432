/*
 * Opens HealthForm non-modally on the connected EPM session; before Connect, an error box appears
 * instead.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 6, "Health")]
        public void OnHealth(IRibbonControl control) => Run("Health", () => new HealthForm(RequireSession()).Show());
    }
}
