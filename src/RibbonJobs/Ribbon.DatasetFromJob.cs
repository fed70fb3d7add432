/*
 * Builds a data set from an EPM export job. The user picks a job, a data set name and its
 * visibility in JobSelectionForm. AnalyticsService then runs the export and loads the result, and
 * a message box confirms it.
 */
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Data", 6, "Data Set from Export Job")]
        public void OnDatasetFromJob(IRibbonControl control) => RunAsync("Data Set from Export Job", async () =>
        {
            var client = RequireSession();
            var jobService = new JobService(client);
            using (var form = new JobSelectionForm(jobService, CurrentAppName))
            {
                // Cancelling returns before any export service is created or called.
                if (form.ShowDialog() != DialogResult.OK) return;
                var analytics = new AnalyticsService(jobService, client, new MetadataService(client));
                // A failure here reaches RunAsync's error box, and the confirmation below is never
                // shown.
                await analytics.RunExportAndLoadAsync(CurrentAppName, form.SelectedJobName, form.DatasetName, "", form.IsPublic);
                MessageBox.Show($"Data set '{form.DatasetName}' loaded from job '{form.SelectedJobName}'.", "Captain EPM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        });
    }
}
