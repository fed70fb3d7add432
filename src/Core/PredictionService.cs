/*
 * Produces simple forecasts and outlier flags from a plain array of numbers. PredictLinear fits a
 * least-squares line and adds a widening band around its forecast. PredictExponential applies
 * Holt's double exponential smoothing. Both return a ForecastResult carrying the history, the
 * forecast values and the axis labels. DetectAnomalies works on its own and reports the indices
 * whose z-score exceeds 2, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Captain_EPM_Addin.Core
{
    public class PredictionService
    {
        /// <summary>
        /// Holds the output of one forecast run. LowerBound and UpperBound are filled only by
        /// PredictLinear.
        /// </summary>
        public class ForecastResult
        {
            public List<double> HistoricalData { get; set; }
            public List<double> ForecastData { get; set; }
            public List<string> Labels { get; set; } // X-Axis Labels
            public string MethodUsed { get; set; }
            public List<double> LowerBound { get; set; } // For Confidence Interval
            public List<double> UpperBound { get; set; }
            /// <summary>
            /// The 0.95 default matches the 1.96 multiplier PredictLinear uses, and no method here
            /// changes it.
            /// </summary>
            public double ConfidenceLevel { get; set; } = 0.95;
        }

        // 1. Linear Regression (y = mx + c)
        /// <summary>
        /// Uses standard Linear Regression for trend identification.
        /// </summary>
        public ForecastResult PredictLinear(double[] history, int horizon, List<string> historyLabels = null)
        {
            // Two points are the minimum because the slope denominator n*sumXX - sumX^2 is zero
            // for one point and positive for any n of 2 or more.
            if (history == null || history.Length < 2)
                throw new ArgumentException("Need at least 2 data points for prediction.");

            var result = new ForecastResult
            {
                HistoricalData = history.ToList(),
                ForecastData = new List<double>(),
                LowerBound = new List<double>(),
                UpperBound = new List<double>(),
                MethodUsed = "Linear Regression",
                Labels = historyLabels ?? new List<string>()
            };

            int n = history.Length;
            
            // Calculate Slope (m) and Intercept (c)
            double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
            // Fits against x = 0..n-1. For [2, 4, 6], sumX is 3, sumY 12, sumXY 16 and sumXX 5, so
            // m = (48-36)/(15-9) = 2 and c = (12-6)/3 = 2, giving forecasts 8 and 10 at x = 3 and
            // 4.
            for (int i = 0; i < n; i++)
            {
                sumX += i;
                sumY += history[i];
                sumXY += i * history[i];
                sumXX += i * i;
            }
            
            double m = (n * sumXY - sumX * sumY) / (n * sumXX - sumX * sumX);
            double c = (sumY - m * sumX) / n;

            // Forecast
            for (int i = 0; i < horizon; i++)
            {
                double xVal = n + i;
                double yVal = (m * xVal) + c;
                result.ForecastData.Add(yVal);
            }
            
            // Calculate MSE / StdDev for interval
            double sumSqError = 0;
            for(int i=0; i<n; i++) {
                double pred = m * i + c;
                sumSqError += Math.Pow(history[i] - pred, 2);
            }
            // This is the residual standard error sqrt(SSE/(n-2)). With exactly two points it is
            // set to 0, so the bounds collapse onto the forecast.
            double mse = n > 2 ? Math.Sqrt(sumSqError / (n - 2)) : 0; // Standard Error Estimate
            
            // 95% CI (approx 1.96 * SE)
            double colZ = 1.96; 
            
            for (int i = 0; i < horizon; i++)
            {
                // Generic growing uncertainty
                double offset = colZ * mse * (1 + (i + 1) * 0.1); 
                // The band half-width grows by 10% of 1.96*SE per step. With an SE of 5, step 1
                // gives 1.96*5*1.1 = 10.78 and step 2 gives 11.76.
                result.LowerBound.Add(result.ForecastData[i] - offset);
                result.UpperBound.Add(result.ForecastData[i] + offset);
            }


            // Labels
            if (result.Labels.Count == 0)
            {
                // Without caller labels, P1..P(n+horizon) cover both the history and the forecast.
                for (int i = 0; i < (n + horizon); i++) result.Labels.Add($"P{i+1}");
            }
            else
            {
                // With caller labels, F1..F(horizon) are appended to the caller's own list, since
                // Labels holds the same reference.
                for (int i = 0; i < horizon; i++) result.Labels.Add($"F{i+1}");
            }

            return result;
        }

        // 2. Exponential Smoothing (Holt's Linear Method)
        /// <summary>
        /// Uses Double Exponential Smoothing (Holt's) to capture trends and levels.
        /// </summary>
        public ForecastResult PredictExponential(double[] history, int horizon, List<string> historyLabels = null)
        {
            double alpha = 0.5; // Data weight
            double beta = 0.3;  // Trend weight

            var result = new ForecastResult
            {
                HistoricalData = history.ToList(),
                ForecastData = new List<double>(),
                MethodUsed = "Exponential Smoothing (Holt)",
                Labels = historyLabels ?? new List<string>()
            };

            // Initialize Level (L) and Trend (B)
            int n = history.Length;
            // history needs at least two values, because history[1] is read.
            double level = history[0];
            double trend = history[1] - history[0]; // Initial trend approximation

            // Fit model
            for (int i = 1; i < n; i++)
            {
                double previousLevel = level;
                double value = history[i];
                
                // Trace for [10, 12, 15]: the start level is 10 and the trend 2. At i=1 the level
                // becomes 12 and the trend stays 2. At i=2 the level is 0.5*15+0.5*14 = 14.5 and
                // the trend 0.3*2.5+0.7*2 = 2.15.
                level = alpha * value + (1 - alpha) * (previousLevel + trend);
                trend = beta * (level - previousLevel) + (1 - beta) * trend;
            }

            // Forecast
            for (int i = 1; i <= horizon; i++)
            {
                // Forecasts extend the final trend linearly, so the trace above gives 14.5 + 2.15
                // = 16.65, then 18.8.
                double yhat = level + (i * trend);
                result.ForecastData.Add(yhat);
            }
            
             // Labels
            if (result.Labels.Count > 0) 
            {
               // Forecast labels are appended only when the caller supplied history labels;
               // otherwise Labels stays empty.
               for(int i=0; i<horizon; i++) result.Labels.Add($"F{i+1}");
            }

            return result;
        }
        
        // 3. Anomaly Detection (simple Z-Score)
        /// <summary>
        /// Detects data points deviating from the mean by > 2 StdDev.
        /// </summary>
        public Dictionary<string, object> DetectAnomalies(double[] history)
        {
            // Fewer than three values return an empty dictionary with none of the keys below.
            if (history.Length < 3) return new Dictionary<string, object>();

            double mean = history.Sum() / history.Length;
            double sumSq = history.Sum(x => Math.Pow(x - mean, 2));
            // This is the population standard deviation, dividing by n. For [10,10,10,10,10,40],
            // the mean is 15, the variance 750/6 = 125 and the deviation about 11.18, so 40 has a
            // z of about 2.24 and only index 5 is flagged.
            double stdDev = Math.Sqrt(sumSq / history.Length);
            
            var anomalies = new List<int>();
            for (int i = 0; i < history.Length; i++)
            {
                // A zero deviation is replaced by 1 to avoid dividing by zero. All values then
                // equal the mean, so nothing is flagged.
                if (Math.Abs((history[i] - mean) / (stdDev == 0 ? 1 : stdDev)) > 2.0)
                {
                    anomalies.Add(i);
                }
            }
            
            return new Dictionary<string, object>
            {
                { "Mean", mean },
                { "StdDev", stdDev },
                { "AnomalyIndices", anomalies }
            };
        }
    }
}
