/*
 * The Jobs group's third button opens IntegrationDashboardForm on the EPM session that Connect
 * must have set.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Jobs", 3, "Data Loads")]
        public void OnDataLoads(IRibbonControl control) => Run("Data Loads", () => new IntegrationDashboardForm(RequireSession()).Show());
    }
}
