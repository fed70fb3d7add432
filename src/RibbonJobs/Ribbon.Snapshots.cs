/*
 * The Admin group's third button opens SnapshotManagerForm non-modally on the connected EPM
 * session.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 3, "Snapshots")]
        public void OnSnapshots(IRibbonControl control) => Run("Snapshots", () => new SnapshotManagerForm(RequireSession()).Show());
    }
}
