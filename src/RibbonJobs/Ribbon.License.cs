/*
 * The Account group's third button shows LicenseForm modally and disposes it when it closes; no
 * EPM connection is needed.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Account", 3, "License")]
        public void OnLicense(IRibbonControl control) => Run("License", () =>
        {
            using (var form = new LicenseForm()) form.ShowDialog();
        });
    }
}
