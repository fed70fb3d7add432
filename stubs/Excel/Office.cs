// Stand-in for office.dll's Microsoft.Office.Core types the add-in uses (next to the stand-in for Excel's
// interop assembly, over an in-memory workbook): MsoTriState and the ribbon interfaces the host calls.
namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }
}
