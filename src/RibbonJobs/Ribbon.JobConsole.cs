/*
 * Shows JobConsoleControl for the connected session in a 700 by 800 CaptainForm; RequireSession
 * runs before any window is created.
 */
using System.Drawing;
using Captain_EPM_Addin.UI.Controls;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Jobs", 1, "Job Console")]
        public void OnJobConsole(IRibbonControl control) =>
            Run("Job Console", () => ShowPane(new JobConsoleControl(RequireSession()), "Job Console", new Size(700, 800)));
    }
}
