/*
 * The Analysis group's first button opens RuleAgentForm non-modally on the session set by Connect.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Analysis", 1, "Rule Agent")]
        public void OnRuleAgent(IRibbonControl control) => Run("Rule Agent", () => new RuleAgentForm(RequireSession()).Show());
    }
}
