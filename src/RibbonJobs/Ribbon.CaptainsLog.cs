/*
 * The AI group's third button opens DiagnosticAgentForm non-modally, without needing an EPM
 * session.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("AI", 3, "Captain's Log")]
        public void OnCaptainsLog(IRibbonControl control) => Run("Captain's Log", () => new DiagnosticAgentForm().Show());
    }
}
