/*
 * The Admin group's second button opens FileRepositoryForm non-modally on the session set by
 * Connect.
 */
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Office.Core;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        [RibbonButton("Admin", 2, "File Repository")]
        public void OnFileRepository(IRibbonControl control) => Run("File Repository", () => new FileRepositoryForm(RequireSession()).Show());
    }
}
