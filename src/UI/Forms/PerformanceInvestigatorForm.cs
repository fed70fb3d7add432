/*
 * Builds the HTML page for the performance timeline chart and fills the event feed text box for a
 * chosen filter. BuildTimelineHtml splices JSON arrays and date strings into a Chart.js page. That
 * page draws the metric lines plus three scatter lanes for anomalies, business rules and loads,
 * and shades the audit window. It sends plain string messages back to the host through the
 * WebView2 window.chrome.webview.postMessage bridge. Its custom legend posts cmd:filter_feed:<key>
 * messages whose keys match the filter strings PopulateEventFeedByFilter handles. That method
 * reads the form's _dataset and rewrites the rtbEvents box as a colored list.
 */
using Captain_EPM_Addin.UI.Controls;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.UI.Forms
{
    public partial class PerformanceInvestigatorForm : CaptainForm
    {
        /// <summary>
        /// Returns a complete self-contained HTML document for the timeline. The four json
        /// arguments are pasted verbatim into the script as JavaScript literals, so each must
        /// already be valid JSON. jsonDates is an array of date strings shaped like yyyy-MM-dd.
        /// jsonDatasets is an array of Chart.js line datasets with one value per date. jsonMarkers
        /// holds objects with dateIndex, category, label, user and impact. jsonAnomalies holds
        /// objects with dateIndex, metric, change and severity. Every dateIndex is a position in
        /// jsonDates.
        /// </summary>
        private string BuildTimelineHtml(string jsonDates, string jsonDatasets, string jsonMarkers, string jsonAnomalies, string startStr, string endStr)
        {
            // startStr and endStr land between single quotes in the script, so they are expected
            // to be plain dates in the same yyyy-MM-dd shape. The page compares them to labels as
            // strings, which orders correctly only while the format is zero-padded.
            return @"
<!DOCTYPE html>
<html>
<head>
    <script src='https://cdn.jsdelivr.net/npm/chart.js'></script>
    <script src='https://cdn.jsdelivr.net/npm/chartjs-plugin-annotation@2.2.1/dist/chartjs-plugin-annotation.min.js'></script>
    <style>
        * { margin: 0; padding: 0; box-sizing: border-box; }
        body { 
            font-family: 'Segoe UI', sans-serif; 
            background: #020C15; 
            color: #FFF; 
            padding: 16px 20px;
            height: 100vh;
            overflow: hidden;
            display: flex;
            flex-direction: column;
        }
        h2 { 
            font-size: 15px; 
            font-weight: 600; 
            color: #5EEAD4; 
            margin-bottom: 10px;
            display: flex;
            align-items: center;
            gap: 8px;
        }
        h2 .badge {
            background: rgba(255,107,107,0.15);
            color: #FF6B6B;
            font-size: 11px;
            padding: 2px 8px;
            border-radius: 10px;
            font-weight: 500;
        }
        .chart-container { 
            position: relative; 
            flex: 1;
            min-height: 0;
            background: linear-gradient(135deg, rgba(16,36,62,0.5), rgba(10,25,45,0.3)); 
            border-radius: 14px;
            padding: 14px 18px 10px;
            border: 1px solid rgba(25,197,163,0.1);
        }
        canvas { width: 100% !important; height: 100% !important; }

        .legend-bar {
            display: flex;
            gap: 16px;
            margin-top: 8px;
            flex-wrap: wrap;
        }
        .legend-item {
            display: flex;
            align-items: center;
            gap: 5px;
            font-size: 10.5px;
            color: rgba(255,255,255,0.6);
        }
        .legend-dot {
            width: 8px; height: 8px;
            border-radius: 50%;
        }
        .legend-line {
            width: 14px; height: 2px;
            border-radius: 1px;
        }
    </style>
</head>
<body>
    <div style='display: flex; justify-content: space-between; align-items: center; margin-bottom: 10px;'>
        <h2 style='margin-bottom: 0;'>
            📊 Performance Timeline
            <span class='badge' id='anomalyBadge'></span>
        </h2>
        <div>
            <button id='btnRestoreTimeline' style='background: transparent; color: #5EEAD4; border: 1px solid rgba(94,234,212,0.3); border-radius: 4px; padding: 4px 8px; font-size: 11px; cursor: pointer; transition: background 0.2s;'>Split View</button>
            <button id='btnExpandTimeline' style='background: rgba(25,197,163,0.15); color: #19C5A3; border: 1px solid rgba(25,197,163,0.3); border-radius: 4px; padding: 4px 8px; font-size: 11px; cursor: pointer; margin-left: 5px; transition: background 0.2s;'>Expand Dashboard</button>
        </div>
    </div>
    <div class='chart-container'>
        <canvas id='timelineChart'></canvas>
    </div>
    <div class='legend-bar' id='markerLegend'></div>
    <script>
    (function() {
        const allLabels = " + jsonDates + @";
        const allDatasets = " + jsonDatasets + @";
        const eventMarkers = " + jsonMarkers + @";
        const anomalyMarkers = " + jsonAnomalies + @";
        const startDateStr = '" + startStr + @"';
        const endDateStr = '" + endStr + @"';

        // Date formatting
        const MONTHS = ['Jan','Feb','Mar','Apr','May','Jun','Jul','Aug','Sep','Oct','Nov','Dec'];
        function fmtDate(s) {
            if (!s || s.length < 10) return s;
            const p = s.split('-');
            return MONTHS[parseInt(p[1],10)-1] + ' ' + parseInt(p[2],10);
        }
        function fmtDateFull(s) {
            if (!s || s.length < 10) return s;
            const p = s.split('-');
            return MONTHS[parseInt(p[1],10)-1] + ' ' + parseInt(p[2],10) + ', ' + p[0];
        }

        // Anomaly badge
        const critCount = anomalyMarkers.filter(a => a.severity === 'Critical').length;
        const warnCount = anomalyMarkers.filter(a => a.severity === 'Warning').length;
        document.getElementById('anomalyBadge').textContent = 
            (critCount > 0 ? critCount + ' critical' : '') + 
            (critCount > 0 && warnCount > 0 ? ', ' : '') +
            (warnCount > 0 ? warnCount + ' warnings' : '') +
            (critCount === 0 && warnCount === 0 ? 'No anomalies' : '');

        // Removed: Audit event annotation lines per user request.
        // We will construct scatter datasets for the 3 lanes instead.
        const annotations = {};

        const anomaliesLane = [];
        const rulesLane = [];
        const loadsLane = [];

        anomalyMarkers.forEach(a => {
            anomaliesLane.push({ x: fmtDate(allLabels[a.dateIndex]), y: 95, _raw: a, category: 'Anomalies' });
        });

        eventMarkers.forEach(e => {
            if (e.category === 'DATA_LOAD' || e.category === 'METADATA_CHANGE') {
                loadsLane.push({ x: fmtDate(allLabels[e.dateIndex]), y: 87, _raw: e, category: 'Data/Metadata Loads' });
            } else if (e.category === 'RULE_EXECUTION') {
                rulesLane.push({ x: fmtDate(allLabels[e.dateIndex]), y: 91, _raw: e, category: 'Business Rules' });
            }
        });

        allDatasets.push({
            type: 'scatter',
            label: 'Anomalies',
            yAxisID: 'yEvents',
            data: anomaliesLane,
            backgroundColor: (ctx) => ctx.raw && ctx.raw._raw && ctx.raw._raw.severity === 'Critical' ? '#FF6B6B' : '#FFB347',
            pointRadius: (ctx) => ctx.raw && ctx.raw._raw && ctx.raw._raw.severity === 'Critical' ? 6 : 4,
            borderColor: '#FFF',
            borderWidth: 1
        });

        allDatasets.push({
            type: 'scatter',
            label: 'Business Rules',
            yAxisID: 'yEvents',
            data: rulesLane,
            backgroundColor: '#B388FF',
            pointRadius: 5,
            borderColor: '#020C15',
            borderWidth: 2
        });

        allDatasets.push({
            type: 'scatter',
            label: 'Data/Metadata Loads',
            yAxisID: 'yEvents',
            data: loadsLane,
            backgroundColor: '#5EEAD4',
            pointRadius: 5,
            borderColor: '#020C15',
            borderWidth: 2
        });

        // Audit window highlight box
        let startIdx = allLabels.findIndex(d => d >= startDateStr);
        if (startIdx === -1) startIdx = 0;
        let endIdx = allLabels.findIndex(d => d >= endDateStr);
        if (endIdx === -1) endIdx = allLabels.length - 1;

        annotations['audit_window'] = {
            type: 'box',
            xMin: startIdx,
            xMax: endIdx,
            backgroundColor: 'rgba(52, 152, 219, 0.15)',
            borderColor: 'rgba(52, 152, 219, 0.4)',
            borderWidth: 1,
            drawTime: 'beforeDatasetsDraw',
            label: {
                display: true,
                content: 'Target Audit Window',
                position: 'top',
                color: 'rgba(52, 152, 219, 0.8)',
                font: { size: 10, weight: 'bold' }
            }
        };

        const ctx = document.getElementById('timelineChart').getContext('2d');
        const chart = new Chart(ctx, {
            type: 'line',
            data: {
                labels: allLabels.map(fmtDate),
                datasets: allDatasets
            },
            options: {
                responsive: true,
                maintainAspectRatio: false,
                animation: { duration: 400 },
                interaction: { mode: 'index', intersect: false },
                plugins: {
                    legend: { 
                        position: 'top',
                        labels: { 
                            color: '#FFF', 
                            font: { family: 'Segoe UI', size: 11, weight: '600' },
                            usePointStyle: true, padding: 14, boxWidth: 8,
                            filter: function(item, chart) {
                                return item.text !== 'Anomalies' && item.text !== 'Business Rules' && item.text !== 'Data/Metadata Loads';
                            }
                        } 
                    },
                    tooltip: { 
                        backgroundColor: 'rgba(10,25,45,0.95)',
                        titleColor: '#19C5A3',
                        bodyColor: '#E2E8F0',
                        borderColor: 'rgba(25,197,163,0.3)',
                        borderWidth: 1,
                        padding: 12,
                        cornerRadius: 10,
                        titleFont: { size: 13, weight: '600' },
                        bodyFont: { size: 11 },
                        callbacks: {
                            title: function(items) {
                                if (!items.length) return '';
                                const idx = items[0].dataIndex;
                                const raw = allLabels[idx];
                                const full = fmtDateFull(raw);

                                // Check for events on this date
                                const evts = eventMarkers.filter(m => m.dateIndex === idx);
                                if (evts.length > 0) {
                                    return full + '  ⚡ ' + evts.length + ' event(s)';
                                }
                                return full;
                            },
                            afterBody: function(items) {
                                if (!items.length) return [];
                                const idx = items[0].dataIndex;
                                const lines = [];
                                
                                const evts = eventMarkers.filter(m => m.dateIndex === idx);
                                evts.forEach(e => {
                                    lines.push('');
                                    lines.push('⚡ ' + e.category + ': ' + e.label);
                                    lines.push('   👤 ' + e.user + '  (Impact: ' + e.impact + '/10)');
                                });

                                const anoms = anomalyMarkers.filter(a => a.dateIndex === idx);
                                anoms.forEach(a => {
                                    lines.push('');
                                    lines.push('📈 ' + a.metric + ': ' + (a.change > 0 ? '+' : '') + a.change.toFixed(1) + '% [' + a.severity + ']');
                                });

                                return lines;
                            }
                        }
                    },
                    annotation: { annotations: annotations }
                },
                onClick: (event, elements, chart) => {
                    const activePoints = chart.getElementsAtEventForMode(event, 'nearest', { intersect: true }, true);
                    if (activePoints.length > 0) {
                        const clickedElement = activePoints[0];
                        const datasetIdx = clickedElement.datasetIndex;
                        const dataIndex = clickedElement.index;
                        const meta = chart.getDatasetMeta(datasetIdx);
                        if (meta.type === 'scatter') {
                            const item = chart.data.datasets[datasetIdx].data[dataIndex];
                            if (item && item.category && window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage('cmd:swimlane:' + allLabels[item._raw.dateIndex] + ':' + item.category);
                                return;
                            }
                        }
                    }

                    if (!elements.length) return;
                    const idx = elements[0].index;
                    const raw = allLabels[idx];
                    const full = fmtDateFull(raw);
                    
                    let query = '';
                    const clickEvts = eventMarkers.filter(m => m.dateIndex === idx);
                    const clickAnoms = anomalyMarkers.filter(a => a.dateIndex === idx);
                    
                    if (clickEvts.length > 0 || clickAnoms.length > 0) {
                        query = 'Analyze the events and anomalies on ' + full + ':\\n';
                        if (clickAnoms.length > 0) {
                            query += 'Anomalies: ' + clickAnoms.map(a => a.metric).join(', ') + '\\n';
                        }
                        if (clickEvts.length > 0) {
                            query += 'Events: ' + clickEvts.map(e => e.label).join('; ') + '\\n';
                        }
                        query += '\\nWhat do you think is the root cause?';
                    } else {
                        query = 'What happened to performance around ' + full + '?';
                    }
                    
                    if (query && window.chrome && window.chrome.webview) {
                        window.chrome.webview.postMessage(query);
                    }
                },
                scales: {
                    x: { 
                        stacked: true,
                        ticks: { 
                            color: 'rgba(255,255,255,0.5)', 
                            font: { size: 10 }, 
                            maxRotation: 0, autoSkip: true, maxTicksLimit: 14 
                        }, 
                        grid: { color: 'rgba(255,255,255,0.03)' } 
                    },
                    y: { 
                        position: 'left',
                        ticks: { color: 'rgba(255,255,255,0.5)', font: { size: 10 } }, 
                        grid: { color: 'rgba(255,255,255,0.04)' },
                        beginAtZero: true 
                    },
                    yEvents: {
                        type: 'linear',
                        position: 'right',
                        display: false,
                        min: 0,
                        max: 100
                    }
                }
            }
        });

        // Build marker legend
        const legendEl = document.getElementById('markerLegend');
        const legendItems = [
            { type: 'dot', color: '#FF6B6B', label: 'Critical Anomaly' },
            { type: 'dot', color: '#FFB347', label: 'Warning Anomaly' },
            { type: 'dot', color: '#B388FF', label: 'Business Rules' },
            { type: 'dot', color: '#5EEAD4', label: 'Data/Metadata Loads' }
        ];
        legendItems.forEach(item => {
            const div = document.createElement('div');
            div.className = 'legend-item';
            div.style.cursor = 'pointer';
            
            const mark = document.createElement('div');
            mark.className = item.type === 'dot' ? 'legend-dot' : 'legend-line';
            mark.style.background = item.color;
            if (item.type === 'line') mark.style.borderTop = '2px dashed ' + item.color;
            
            div.appendChild(mark);
            div.appendChild(document.createTextNode(item.label));
            
            div.onclick = () => {
                let cmd = '';
                if (item.label.includes('Critical Event')) {
                    cmd = 'cmd:filter_feed:critical';
                } else if (item.label.includes('Notable Event')) {
                    cmd = 'cmd:filter_feed:notable';
                } else if (item.label.includes('Minor Event')) {
                    cmd = 'cmd:filter_feed:minor';
                } else if (item.label.includes('Critical Anomaly')) {
                    cmd = 'cmd:filter_feed:anom_crit';
                } else if (item.label.includes('Warning Anomaly')) {
                    cmd = 'cmd:filter_feed:anom_warn';
                } else if (item.label.includes('Business Rules')) {
                    cmd = 'cmd:filter_feed:rules';
                } else if (item.label.includes('Data/Metadata Loads')) {
                    cmd = 'cmd:filter_feed:loads';
                }
                if (cmd && window.chrome && window.chrome.webview) {
                    window.chrome.webview.postMessage(cmd);
                }
            };
            
            legendEl.appendChild(div);
        });

        // Add restore/expand click handlers
        const btnRestoreTimeline = document.getElementById('btnRestoreTimeline');
        const btnExpandTimeline = document.getElementById('btnExpandTimeline');
        if (btnRestoreTimeline) btnRestoreTimeline.onclick = () => { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('cmd:restore_split'); };
        if (btnExpandTimeline) btnExpandTimeline.onclick = () => { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('cmd:expand_top'); };
    })();
    </script>
</body>
</html>";
        }
        /// <summary>
        /// Rewrites the event feed for one filter key. A key starting with anom_ lists anomalies of
        /// one severity. The keys rules and loads list classified events by category. Any other key
        /// is treated as an impact tier: critical, notable, or minor. Within each list, entries run
        /// newest first.
        /// </summary>
        private void PopulateEventFeedByFilter(string filter)
        {
            // Looks the box up by name, searching nested child controls too, so the feed can sit
            // inside panels or split containers.
            var rtb = this.Controls.Find("rtbEvents", true).FirstOrDefault() as RichTextBox;
            // A missing box or data set leaves the feed unchanged without raising an error.
            if (rtb == null || _dataset == null) return;

            // Clears first so each call replaces the previous listing instead of appending to it.
            rtb.Clear();
            // The teal bold selection formats the heading line appended just below, in whichever
            // branch runs.
            rtb.SelectionColor = Color.FromArgb(25, 197, 163);
            rtb.SelectionFont = new Font(rtb.Font, FontStyle.Bold);

            // Checked before the other branches, so every anom_ key is handled here even when it
            // is not one of the two the legend sends.
            if (filter.StartsWith("anom_"))
            {
                // Only the exact key anom_crit selects Critical; any other anom_ key, for example
                // anom_x, falls back to Warning.
                string severity = (filter == "anom_crit") ? "Critical" : "Warning";
                rtb.AppendText("=== " + severity + " Anomalies ===\n\n");

                // Anomaly dates are strings, so they are parsed for sorting. An entry that fails
                // to parse gets DateTime.MinValue and therefore lands at the bottom of the
                // descending list.
                var filteredAnoms = _dataset.Anomalies.Where(a => a.Severity == severity).OrderByDescending(a => {
                    DateTime d;
                    return DateTime.TryParse(a.Date, out d) ? d : DateTime.MinValue;
                }).ToList();

                // Each anomaly prints as three parts: a grey date, a severity-colored emoji with
                // the metric name, and a detail line.
                foreach (var a in filteredAnoms)
                {
                    // Red for Critical and amber for Warning, matching the dot colors used for
                    // anomalies on the timeline chart.
                    Color dotColor = (severity == "Critical") ? Color.FromArgb(255, 107, 107) : Color.FromArgb(255, 179, 71);
                    string emoji = (severity == "Critical") ? "🔴" : "🟡";
                    rtb.SelectionColor = Color.FromArgb(100, 120, 150);
                    rtb.AppendText(a.Date + "  ");
                    rtb.SelectionColor = dotColor;
                    rtb.AppendText(emoji + " [" + a.MetricName + "]\n");
                    rtb.SelectionColor = Color.FromArgb(200, 210, 225);
                    // N2 prints two decimals with group separators, so 1234.5 becomes 1,234.50 in
                    // an English culture. The format +0.0;-0.0 forces a sign on the percentage:
                    // 12.34 prints +12.3, -4.06 prints -4.1, and zero takes the first section and
                    // prints +0.0.
                    rtb.AppendText(string.Format("  {0:N2} → {1:N2} ({2:+0.0;-0.0}%)\n\n", a.PreviousValue, a.CurrentValue, a.ChangePercent));
                }
                // An empty result still shows the heading, followed by this placeholder line.
                if (filteredAnoms.Count == 0) rtb.AppendText("No anomalies found.\n");
            }
            else if (filter == "rules" || filter == "loads")
            {
                // These titles match the scatter lane labels on the chart, so a legend click leads
                // to a feed with the same name.
                string title = (filter == "rules") ? "Business Rules" : "Data/Metadata Loads";
                rtb.AppendText("=== " + title + " ===\n\n");

                // Starts from the full sequence and narrows it lazily. Nothing is enumerated until
                // ToList runs.
                var filteredClass = _dataset.ClassifiedEvents.AsEnumerable();
                // Rules means RULE_EXECUTION only. Loads groups DATA_LOAD and METADATA_CHANGE, the
                // same pairing the chart uses for its loads lane.
                if (filter == "rules")
                    filteredClass = filteredClass.Where(e => e.ImpactCategory == "RULE_EXECUTION");
                else
                    filteredClass = filteredClass.Where(e => e.ImpactCategory == "DATA_LOAD" || e.ImpactCategory == "METADATA_CHANGE");

                // ClassifiedEvents dates are already DateTime values, so no parsing is needed
                // here, unlike the string dates on anomalies.
                var filtered = filteredClass.OrderByDescending(e => e.Date).ToList();
                // Each event prints as four parts: a grey timestamp, a colored icon with the
                // category, the summary, and a dimmer by-user line.
                foreach (var e in filtered)
                {
                    // Color tiers by impact score: 8 and above is red, 6 or 7 is amber, anything
                    // lower is teal. A score of 7 therefore gets amber.
                    Color dot = (e.ImpactScore >= 8) ? Color.FromArgb(255, 107, 107) :
                                (e.ImpactScore >= 6) ? Color.FromArgb(255, 179, 71) :
                                Color.FromArgb(94, 234, 212);
                    // The icon follows the same thresholds as the color, so a score of 9 shows the
                    // red circle.
                    string icon = (e.ImpactScore >= 8) ? "🔴" : (e.ImpactScore >= 6) ? "🟡" : "🟢";
                    rtb.SelectionColor = Color.FromArgb(100, 120, 150);
                    // MMM and the time pattern follow the current culture's month names, and HH
                    // gives a 24-hour clock.
                    rtb.AppendText(e.Date.ToString("MMM dd HH:mm") + "  ");
                    rtb.SelectionColor = dot;
                    rtb.AppendText(icon + " [" + e.ImpactCategory + "]\n");
                    rtb.SelectionColor = Color.FromArgb(200, 210, 225);
                    rtb.AppendText("  " + e.Summary + "\n");
                    rtb.SelectionColor = Color.FromArgb(80, 100, 130);
                    rtb.AppendText("  by " + e.User + "\n\n");
                }
                // Shown after the heading when neither category has any matching events.
                if (filtered.Count == 0) rtb.AppendText("No events found.\n");
            }
            else
            {
                // Impact filters
                string title = (filter == "critical") ? "Critical Events (Impact 8+)" :
                               (filter == "notable") ? "Notable Events (Impact 6-7)" : "Minor Events (Impact 5)";
                // The title is chosen from the same key as the filter below. An unrecognised key
                // ends up titled and filtered as Minor.
                rtb.AppendText("=== " + title + " ===\n\n");

                // Critical keeps scores of 8 and above, and notable keeps 6 and 7. Every other key
                // keeps scores of exactly 5, so events scoring below 5 never appear in any impact
                // tier.
                var filtered = _dataset.ClassifiedEvents
                    .Where(e => (filter == "critical") ? e.ImpactScore >= 8 :
                                (filter == "notable") ? (e.ImpactScore >= 6 && e.ImpactScore < 8) : e.ImpactScore == 5)
                    .OrderByDescending(e => e.Date)
                    .ToList();

                // Rendering is the same per-event layout as the category branch, so any change to
                // one loop should be mirrored in the other.
                foreach (var e in filtered)
                {
                    // In the minor tier every event scores 5, so this always resolves to teal
                    // there. The other tiers can reach the red and amber colors.
                    Color dot = (e.ImpactScore >= 8) ? Color.FromArgb(255, 107, 107) :
                                (e.ImpactScore >= 6) ? Color.FromArgb(255, 179, 71) :
                                Color.FromArgb(94, 234, 212);
                    // Icons track the same thresholds: a critical-tier event scoring 8 shows the
                    // red circle.
                    string icon = (e.ImpactScore >= 8) ? "🔴" : (e.ImpactScore >= 6) ? "🟡" : "🟢";
                    rtb.SelectionColor = Color.FromArgb(100, 120, 150);
                    rtb.AppendText(e.Date.ToString("MMM dd HH:mm") + "  ");
                    rtb.SelectionColor = dot;
                    rtb.AppendText(icon + " [" + e.ImpactCategory + "]\n");
                    rtb.SelectionColor = Color.FromArgb(200, 210, 225);
                    rtb.AppendText("  " + e.Summary + "\n");
                    rtb.SelectionColor = Color.FromArgb(80, 100, 130);
                    rtb.AppendText("  by " + e.User + "\n\n");
                }
                // Placeholder for an empty tier, written after the heading so the feed is never
                // left blank.
                if (filtered.Count == 0) rtb.AppendText("No events found.\n");
            }
        }
    }
}
