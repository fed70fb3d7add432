using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;
using Microsoft.VisualBasic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        /// <summary>
        /// Picks members of a dimension: from the data set imported on the active sheet, else from the
        /// cached application metadata. OK writes the picks down from the active cell.
        /// </summary>
        [RibbonButton("Data", 9, "Select Members")]
        public void OnSelectMembers(IRibbonControl control) => Run("Select Members", () =>
        {
            var app = Globals.ThisAddIn.Application;
            string dimension = Interaction.InputBox("Dimension:", "Select Members");
            if (string.IsNullOrEmpty(dimension)) return;

            string datasetId = DrillStateManager.ReadState(app.ActiveSheet as Excel.Worksheet)?.DatasetId;
            using (var form = new MemberSelectorForm(dimension, new MetadataService(CurrentSession), null, string.IsNullOrEmpty(datasetId) ? null : datasetId))
            {
                if (form.ShowDialog() != DialogResult.OK || form.SelectedValues.Count == 0) return;
                var values = new object[form.SelectedValues.Count, 1];
                for (int i = 0; i < values.Length; i++) values[i, 0] = form.SelectedValues[i];
                app.ActiveCell.Resize[values.Length, 1].Value2 = values;
            }
        });
    }
}
