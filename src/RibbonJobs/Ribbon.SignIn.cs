/*
 * Shows SignInForm modally; only an OK result invalidates the ribbon, and the form is disposed
 * however it closes.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;
using System.Windows.Forms;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Account", 2, "Sign In")]
        public void OnSignIn(IRibbonControl control) => Run("Sign In", () =>
        {
            using (var form = new SignInForm())
            {
                if (form.ShowDialog() == DialogResult.OK) InvalidateRibbon();
            }
        });
    }
}
