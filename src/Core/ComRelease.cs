// In Office, Excel's objects are COM objects and the tools release them; a host whose Excel objects are
// plain .NET objects (the Excel stand-in) has nothing to release. The tools' Marshal.ReleaseComObject
// calls resolve here.
global using Marshal = Captain_EPM_Addin.Core.ComRelease;

namespace Captain_EPM_Addin.Core
{
    public static class ComRelease
    {
        public static int ReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
        }
    }
}
