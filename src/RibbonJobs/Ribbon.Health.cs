using Captain_EPM_Addin.UI.Controls.Wpf;
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 6, "Health")]
        public void OnHealth(IRibbonControl control) => Run("Health", () =>
        {
            var client = RequireSession();
            var view = new HealthDashboardView();
            view.Initialize(client);
            new WpfHostForm(view, "EPM Health", 900, 650).Show();
        });
    }
}
