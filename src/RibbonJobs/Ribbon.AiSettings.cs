/*
 * Adds the Account group's fourth button, which shows AiSettingsForm modally and disposes it once
 * it closes.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Account", 4, "AI Settings")]
        public void OnAiSettings(IRibbonControl control) => Run("AI Settings", () =>
        {
            using (var form = new AiSettingsForm()) form.ShowDialog();
        });
    }
}
