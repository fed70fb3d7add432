/*
 * Defines the list modes a dashboard form can show: dashboard management, private and shared
 * dataset management, and scheduled datasets.
 */
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Microsoft.Office.Interop.Excel;
using Captain_EPM_Addin.Core; 
using System.Collections.Concurrent;

namespace Captain_EPM_Addin.UI.Forms
{
    public enum DashboardListMode
    {
        ManageDashboards,       // Management Tab 1
        ManageDatasets,         // Management Tab 2 (Private)
        ManageSharedDatasets,   // Management Tab 3 (Shared)
        ScheduledDatasets       // Scheduling Tab
    }
}
