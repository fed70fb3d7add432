/*
 * Opens PerformanceInvestigatorForm non-modally with the connected session and the application
 * chosen at Connect.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Analysis", 3, "Performance Investigator")]
        public void OnPerformanceInvestigator(IRibbonControl control) => Run("Performance Investigator", () => new PerformanceInvestigatorForm(RequireSession(), CurrentAppName).Show());
    }
}
