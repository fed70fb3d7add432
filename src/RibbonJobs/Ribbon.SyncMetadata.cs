using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        /// <summary>
        /// Downloads the connected environment's "CaptainEPM" snapshot to this machine, which the
        /// rule, security and substitution variable jobs read.
        /// </summary>
        [RibbonButton("Analysis", 0, "Sync Metadata")]
        public void OnSyncMetadata(IRibbonControl control) => RunAsync("Sync Metadata", async () =>
        {
            string path = await SnapshotManager.SyncAsync(RequireSession(), "CaptainEPM");
            MessageBox.Show("Snapshot synced to " + path, "Captain EPM - Sync Metadata", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }
}
