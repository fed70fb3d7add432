using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;
using Microsoft.VisualBasic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        /// <summary>Opens the approval of the data set imported on the active sheet, else asks for its name.</summary>
        [RibbonButton("Data", 7, "Approval Process")]
        public void OnApprovalProcess(IRibbonControl control) => Run("Approval Process", () =>
        {
            var state = DrillStateManager.ReadState(Globals.ThisAddIn.Application.ActiveSheet as Excel.Worksheet);
            string name = state?.DatasetName;
            if (string.IsNullOrEmpty(name)) name = Interaction.InputBox("Data set name:", "Approval Process");
            if (string.IsNullOrEmpty(name)) return;
            new ApprovalProcessForm(name).Show();
        });
    }
}
