/*
 * The Admin group's seventh button opens SecurityAgentForm non-modally; before Connect,
 * RequireSession stops it with an error.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 7, "Security Agent")]
        public void OnSecurityAgent(IRibbonControl control) => Run("Security Agent", () => new SecurityAgentForm(RequireSession()).Show());
    }
}
