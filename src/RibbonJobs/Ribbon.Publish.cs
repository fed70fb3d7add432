/*
 * Publishes the selected cells through DashboardService, with GetCurrentUserIdentity as the
 * publisher. A public data set skips the group step entirely. A private one first fetches the
 * licence's groups through LicensingClient to offer them. Every failure, including a reported one,
 * ends in RunAsync's error box.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        /// <summary>
        /// Publishes the selected block: name, type and visibility from CreateDatasetForm, the
        /// groups from ShareDashboardDialog for a private data set (Skip shares with none).
        /// </summary>
        [RibbonButton("Data", 5, "Publish Selection")]
        public void OnPublishDataset(IRibbonControl control) => RunAsync("Publish Selection", async () =>
        {
            var selection = Globals.ThisAddIn.Application.Selection as Excel.Range;
            // A selection that is not a range, such as a shape or chart, ends the job with an
            // error box.
            if (selection == null) throw new System.InvalidOperationException("Select the cells to publish first.");

            using (var form = new CreateDatasetForm())
            {
                if (form.ShowDialog() != DialogResult.OK) return;

                var groups = new List<int>();
                if (!form.IsPublic)
                {
                    var allGroups = await new LicensingClient(null).GetGroupsByLicenseAsync();
                    using (var share = new ShareDashboardDialog(allGroups))
                    {
                        var answer = share.ShowDialog();
                        // Cancel aborts the publish; any other non-OK answer, such as Skip, keeps
                        // the empty group list.
                        if (answer == DialogResult.Cancel) return;
                        if (answer == DialogResult.OK) groups = share.SelectedGroupIds;
                    }
                }

                string result = await new DashboardService().PublishDatasetFromExcelAsync(selection, form.DatasetName, form.Comment,
                    GetCurrentUserIdentity(), form.DataType, form.IsPublic, groups);
                // The service reports failure as a string starting with ERROR:, which is turned
                // into an exception so RunAsync shows it.
                if (result.StartsWith("ERROR:")) throw new System.Exception(result);
                MessageBox.Show($"Data set '{form.DatasetName}' published.", "Captain EPM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        });
    }
}
