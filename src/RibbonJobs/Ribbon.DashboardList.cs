/*
 * Four Data group buttons share one helper. Each passes a DashboardListMode and its job name to
 * ShowDashboardList, which opens a non-modal DashboardListForm in that mode. The form is opened
 * inside Run, so an error appears under that job's title.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Data", 1, "My Data Sets")]
        public void OnMyDatasets(IRibbonControl control) => ShowDashboardList(DashboardListMode.ManageDatasets, "My Data Sets");

        [RibbonButton("Data", 2, "Shared Data Sets")]
        public void OnSharedDatasets(IRibbonControl control) => ShowDashboardList(DashboardListMode.ManageSharedDatasets, "Shared Data Sets");

        [RibbonButton("Data", 3, "Scheduled Data Sets")]
        public void OnScheduledDatasets(IRibbonControl control) => ShowDashboardList(DashboardListMode.ScheduledDatasets, "Scheduled Data Sets");

        [RibbonButton("Data", 4, "Dashboards")]
        public void OnDashboards(IRibbonControl control) => ShowDashboardList(DashboardListMode.ManageDashboards, "Dashboards");

        /// <summary>
        /// The job string becomes both the Run label and the suffix of the error box caption.
        /// </summary>
        private static void ShowDashboardList(DashboardListMode mode, string job) => Run(job, () => new DashboardListForm(mode).Show());
    }
}
