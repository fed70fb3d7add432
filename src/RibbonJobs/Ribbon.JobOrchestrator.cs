/*
 * Shows JobOrchestratorControl in a 900 by 800 CaptainForm; when not connected, RequireSession
 * throws before the control is built.
 */
using System.Drawing;
using Captain_EPM_Addin.UI.Controls;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Jobs", 2, "Job Orchestrator")]
        public void OnJobOrchestrator(IRibbonControl control) =>
            Run("Job Orchestrator", () => ShowPane(new JobOrchestratorControl(RequireSession()), "Job Orchestrator", new Size(900, 800)));
    }
}
