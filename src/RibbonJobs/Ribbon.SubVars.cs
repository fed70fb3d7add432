/*
 * Opens SubVarManagerForm non-modally with the connected session and the application name chosen
 * at Connect.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 4, "Substitution Variables")]
        public void OnSubVars(IRibbonControl control) => Run("Substitution Variables", () => new SubVarManagerForm(RequireSession(), CurrentAppName).Show());
    }
}
