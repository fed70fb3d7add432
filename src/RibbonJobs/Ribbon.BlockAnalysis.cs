/*
 * Opens BlockAnalysisForm with the connected session and application name; before Connect,
 * RequireSession throws and Run shows its message.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Analysis", 2, "Block Analysis")]
        public void OnBlockAnalysis(IRibbonControl control) => Run("Block Analysis", () => new BlockAnalysisForm(RequireSession(), CurrentAppName).Show());
    }
}
