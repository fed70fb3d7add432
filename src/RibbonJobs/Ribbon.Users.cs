/*
 * The Admin group's fifth button opens UserManagerForm non-modally on the connected EPM session.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 5, "EPM Users")]
        public void OnUsers(IRibbonControl control) => Run("EPM Users", () => new UserManagerForm(RequireSession()).Show());
    }
}
