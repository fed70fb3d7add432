/*
 * Adds the AI group's second button, which opens a ChatControl in a 760 by 800 window through
 * ShowPane.
 */
using System.Drawing;
using Captain_EPM_Addin.UI.Controls;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("AI", 2, "AI Assistant")]
        public void OnAiAssistant(IRibbonControl control) =>
            Run("AI Assistant", () => ShowPane(new ChatControl(), "AI Assistant", new Size(760, 800)));
    }
}
