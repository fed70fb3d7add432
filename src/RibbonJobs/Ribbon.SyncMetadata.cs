using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        /// <summary>
        /// Downloads and extracts the CaptainEPM migration snapshot (SnapshotManager), which the
        /// Security Agent, Rule Agent and Substitution Variables forms ask for by this name.
        /// </summary>
        [RibbonButton("Admin", 9, "Sync Metadata")]
        public void OnSyncMetadata(IRibbonControl control) => RunAsync("Sync Metadata", async () =>
        {
            var client = RequireSession();
            await SnapshotManager.SyncAsync(client);
            MessageBox.Show("Snapshot synced: " + SnapshotManager.GetLastSyncTime(client.HostName), "Captain EPM - Sync Metadata");
        });
    }
}
