/*
 * The Admin group's first button, Users and Groups, opens GroupManagementForm, which needs no EPM
 * session.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 1, "Users and Groups")]
        public void OnTenantGroups(IRibbonControl control) => Run("Users and Groups", () => new GroupManagementForm().Show());
    }
}
