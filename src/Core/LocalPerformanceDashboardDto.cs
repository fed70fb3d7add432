/*
 * Chart data holder: date labels plus named number series; both collections start empty, never
 * null.
 */
using System.Collections.Generic;

namespace Captain_EPM_Addin.Core
{
    public class LocalPerformanceDashboardDto
    {
        public List<string> Dates { get; set; } = new List<string>();
        public Dictionary<string, List<double>> MetricsData { get; set; } = new Dictionary<string, List<double>>();
    }
}
