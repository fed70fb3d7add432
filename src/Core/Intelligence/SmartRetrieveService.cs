/*
 * Builds two fixed-shape data-slice requests from a POVState and sends each to the EpmClient
 * export call for the Plan1 cube, returning a labelled text report. The variance request compares
 * the current scenario with a counterpart scenario, and the trend request spreads one year over
 * twelve monthly columns. Both methods turn export failures into an error string instead of
 * throwing, so once the request has been built the caller gets text either way.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.Core.Intelligence
{
    public class SmartRetrieveService
    {
        private readonly EpmClient _epmClient;

        public SmartRetrieveService(EpmClient epmClient)
        {
            _epmClient = epmClient;
        }

        public async Task<string> GetVarianceAnalysis(string appName, POVState pov)
        {
            // 1. Construct Batch Request (Actual vs Budget)
            var batch = new Newtonsoft.Json.Linq.JObject();
            // Actual is compared with Budget, and any other scenario, such as Budget or Forecast,
            // is compared with Actual.
            string compareScenario = pov.Scenario.Equals("Actual", StringComparison.OrdinalIgnoreCase) ? "Budget" : "Actual";
            
            batch["columns"] = new Newtonsoft.Json.Linq.JArray(pov.Scenario, compareScenario);
            // Only a null Account falls back to NetIncome; an empty string is sent as it is.
            batch["rows"] = new Newtonsoft.Json.Linq.JArray(pov.Account ?? "NetIncome"); 
            
            var povArr = new Newtonsoft.Json.Linq.JArray();
            povArr.Add(pov.Years);
            povArr.Add(pov.Period);
            povArr.Add(pov.Version);
            povArr.Add(pov.Entity);
            // Product is appended only when it is set, so the POV array has four or five entries,
            // in Years, Period, Version, Entity order.
            if (!string.IsNullOrEmpty(pov.Product)) povArr.Add(pov.Product);
            
            batch["pov"] = povArr;
            batch["suppressMissingBlocks"] = true;

            try 
            {
                // Defaulting to the Plan1 cube.
                string cubeName = "Plan1"; 
                var res = await _epmClient.ExportDataSliceAsync(appName, cubeName, batch);
                // The slice is serialized without indentation and placed after a header that names
                // both scenarios.
                return $"VARIANCE REPORT ({pov.Scenario} vs {compareScenario}):\n" + res.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                return "Error retrieving variance: " + ex.Message;
            }
        }

        public async Task<string> GetTrendAnalysis(string appName, POVState pov)
        {
            // Trend: monthly values Jan to Dec
            var months = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            
            var batch = new Newtonsoft.Json.Linq.JObject();
            // The months take the place of Period, which is why the trend POV carries Scenario but
            // no Period.
            batch["columns"] = new Newtonsoft.Json.Linq.JArray(months);
            batch["rows"] = new Newtonsoft.Json.Linq.JArray(pov.Account ?? "NetIncome");
            
            var povArr = new Newtonsoft.Json.Linq.JArray();
            povArr.Add(pov.Years);
            povArr.Add(pov.Scenario);
            povArr.Add(pov.Version);
            povArr.Add(pov.Entity);
            
            batch["pov"] = povArr;

            try
            {
                string cubeName = "Plan1";
                var res = await _epmClient.ExportDataSliceAsync(appName, cubeName, batch);
                return $"TREND REPORT ({pov.Years}):\n" + res.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                return "Error retrieving trend: " + ex.Message;
            }
        }
    }
}
