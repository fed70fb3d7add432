/*
 * Shows ConnectForm modally and disposes it; only an OK result refreshes the ribbon through
 * InvalidateRibbon.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;
using System.Windows.Forms;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Account", 1, "Connect")]
        public void OnConnect(IRibbonControl control) => Run("Connect", () =>
        {
            using (var form = new ConnectForm())
            {
                if (form.ShowDialog() == DialogResult.OK) InvalidateRibbon();
            }
        });
    }
}
