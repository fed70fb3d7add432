using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls.Wpf;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>
    /// The agent chat against the LLM and EPM stand-ins, over the Excel stand-in holding a small
    /// table. Each test gets a fresh workbook and its own data folder (sessions, key, caches).
    /// </summary>
    public class AgentChatTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so both stubs are already listening when
        /// they are handed to TestEnvironment. Dispose stops them.
        /// </summary>
        private readonly Servers.StubServer _llm = Stand.Start("llm"), _epm = Stand.Start("epm");
        /// <summary>
        /// This same instance is given to TestEnvironment and read by Cells, so assertions see
        /// exactly what the tools wrote.
        /// </summary>
        private readonly ExcelStandIn.ExcelApplication _excel = new ExcelStandIn.ExcelApplication();
        private readonly ChatService _chat;
        private readonly TestEnvironment _env;

        public AgentChatTests()
        {
            // The environment is built before the table is written and before ChatService is
            // constructed.
            _env = new TestEnvironment("agentchat", _llm, excel: _excel, epm: _epm, keys: new[] { "Claude", "OpenAI" });
            // A header row and four months. Sales total 100+120+140+160 = 520, the figure the
            // planner and Python tests expect, and Sales rises by 20 each month.
            Cells("A1:C5").Value2 = new object[,] { { "Month", "Sales", "Cost" }, { "Jan", 100.0, 60.0 }, { "Feb", 120.0, 70.0 }, { "Mar", 140.0, 80.0 }, { "Apr", 160.0, 90.0 } };
            _chat = new ChatService();
        }

        public void Dispose()
        {
            // The environment is disposed before the stubs stop.
            _env.Dispose();
            _llm.Stop();
            _epm.Stop();
        }

        private Range Cells(string address) => _excel.get_Range(address);

        /// <summary>
        /// Builds paths under the CaptainEPM folder in local application data, where the cache
        /// cleanup test plants its metadata files.
        /// </summary>
        private static string Local(string file) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptainEPM", file);

        /// <summary>
        /// Blocks on the async call. A failure surfaces as an AggregateException that fails the
        /// test.
        /// </summary>
        private string Ask(string text) => _chat.ProcessUserRequestAsync(text).Result;

        /// <summary>Asks the agent, which calls the tool named in the text; returns what the tool gave back.</summary>
        private string Tool(string text)
        {
            // The answer text is thrown away. Only the tool's output is wanted.
            Ask(text);
            // Tool results come back as a content block on a user message, so the last user
            // message holds them. Single throws unless exactly one tool ran, and carriage returns
            // are removed so expectations can use "\n" alone.
            return _chat.GetHistory().Last(m => m.Role == "user").ContentBlocks.Single(b => b.Type == "tool_result").ResultContent.Replace("\r", "");
        }

        /// <summary>
        /// Ask, answer and token count through ChatService, as the view model sends it; sessions
        /// (new, rename, tag, switch, delete) through the view model, which reloads them from disk.
        /// </summary>
        [Fact]
        public void ChatAnswersCountsTokensAndKeepsSessions()
        {
            // The counter is static and shared across tests, so the check compares against its
            // earlier value rather than zero.
            long before = CaptainSession.SessionTokenUsage;
            Assert.StartsWith("Hello! I'm Captain EPM", Ask("hello"));
            Assert.True(CaptainSession.SessionTokenUsage > before);
            // The first session's id is kept because rename, tag and delete all target it after
            // another session has become current.
            string first = _chat.GetCurrentSessionId();
            _chat.StartNewSession();
            Ask("What is the total of Sales?");
            _chat.RenameSession(first, "Greeting");
            _chat.AddTagToSession(first, "demo");

            // A new view model loads sessions from disk, so it sees the rename and tag done
            // through ChatService. The expected order lists the newer session first, under the
            // name of its first question.
            var vm = new AgentChatViewModel();
            Assert.Equal(new[] { "What is the total of Sales?", "Greeting" }, vm.AvailableSessions.Select(s => s.Name));
            Assert.Equal("demo", vm.AvailableSessions[1].Tags.Single());
            // The view model opens on the current session, the second one, whose first message is
            // its question.
            Assert.Equal("What is the total of Sales?", vm.ChatHistory[0].Message);
            // Selecting the greeting session replaces ChatHistory with its two messages, one from
            // each sender.
            vm.SelectedSession = vm.AvailableSessions[1];
            Assert.Equal(new[] { "You", "Captain EPM" }, vm.ChatHistory.Select(m => m.Sender));
            vm.DeleteSession(first);
            Assert.DoesNotContain(vm.AvailableSessions, s => s.Id == first);
        }

        /// <summary>A non-Claude provider plans tool steps in JSON, runs them, and summarises.</summary>
        [Fact]
        public void OtherProvidersRunTheLegacyPlanner()
        {
            // With a provider other than Claude, requests go through the JSON planner path instead
            // of native tool calls.
            _chat.UpdateConfiguration("OpenAI", "gpt-4o");
            string answer = Ask("Use read_grid_data on {\"address\": \"A1:C5\"}");
            // 520 is the Sales column summed over Jan to Apr.
            Assert.Contains("Sales: total 520", answer);
            // On this path the tool output is stored as a system message, not as a tool_result
            // block, which is why Tool is not used here.
            Assert.Contains(_chat.GetHistory(), m => m.Role == "system" && m.Content.StartsWith("Tool 'read_grid_data' output"));
        }

        [Fact]
        public void GetSelection()
        {
            // The reply names the selection with a sheet-qualified absolute address and its size,
            // then lists the rows tab-separated. 100.0 prints as 100.
            Cells("A2:B3").Select();
            Assert.EndsWith("Sheet1!$A$2:$B$3 (2r x 2c)\nJan\t100\nFeb\t120\n", Tool("Use get_selection"));
        }

        [Fact]
        public void ReadGridData()
        {
            // A sheet-qualified address is accepted, and only the tail of the output is checked.
            Assert.EndsWith("\nMar\t140\t80\nApr\t160\t90\n", Tool("Use read_grid_data with {\"address\": \"Sheet1!A1:C5\"}"));
        }

        [Fact]
        public void WriteGridDataKeepsExistingData()
        {
            // Writes a header into E1 and 40 into E2, both empty until now.
            Tool("Use write_grid_data with {\"start_cell\": \"E1\", \"data\": [[\"Margin\"], [40]]}");
            Assert.Equal(40.0, Cells("E2").Value2);
            // A second write into the now-filled E2 is refused with a message, and the check after
            // it shows 40 survived.
            Assert.Contains("already contains data", Tool("Use write_grid_data with {\"start_cell\": \"E2\", \"data\": [[50]]}"));
            Assert.Equal(40.0, Cells("E2").Value2);
        }

        [Fact]
        public void WorkbookStructure()
        {
            // The tool's confirmation text is compared exactly, and then the sheet is looked up to
            // prove it exists.
            Assert.Equal("Created new sheet: Forecast", Tool("Use workbook_structure with {\"action\": \"create_sheet\", \"target_name\": \"Forecast\"}"));
            Assert.NotNull(_excel.ActiveWorkbook.Worksheets["Forecast"]);
        }

        [Fact]
        public void CreateChart()
        {
            // The relative data range A1:B5 is reported back as the absolute Sheet1!$A$1:$B$5, and
            // the destination sheet is created.
            Assert.Equal("Success. Created Line chart titled 'Sales by month' on sheet 'Charts'. Data Source: Sheet1!$A$1:$B$5.",
                Tool("Use create_chart with {\"chart_type\": \"Line\", \"title\": \"Sales by month\", \"data_range\": \"A1:B5\", \"destination_sheet\": \"Charts\"}"));
            Assert.NotNull(_excel.ActiveWorkbook.Worksheets["Charts"]);
        }

        [Fact]
        public void PythonExecute()
        {
            // input_data is a JSON string inside the JSON arguments, so its quotes are escaped
            // twice. The script prints 520, and print's trailing newline is kept because Tool only
            // strips "\r".
            Assert.Equal("520\n", Tool("Use python_execute with {\"code\": \"print(sum(input_data['sales']))\", \"input_data\": \"{\\\"sales\\\": [100, 120, 140, 160]}\"}"));
        }

        [Fact]
        public void EpmForms()
        {
            // "Revenue Plan" is a form name the EPM stub lists.
            Assert.Contains("Revenue Plan", Tool("Use epm_forms with {\"action\": \"list\"}"));
        }

        [Fact]
        public void EpmData()
        {
            // The MDX pins one member of every dimension, and the assertion looks for the figure
            // the stub returns for that intersection.
            Assert.Contains("50534", Tool("Use epm_data with {\"action\": \"mdx\", \"plan_type\": \"Plan1\", \"script\": \"SELECT {[Period].[Jan]} ON COLUMNS, {[Account].[Sales]} ON ROWS FROM Plan1 WHERE ([Entity].[E01], [Scenario].[Actual], [Version].[Working], [Years].[FY24], [Product].[P_100])\"}"));
        }

        [Fact]
        public void EpmMetadata()
        {
            // list_vars prints each variable as "name = value"; get_member returns the member as
            // JSON with its alias.
            Assert.Contains("CurYear = FY25", Tool("Use epm_metadata with {\"action\": \"list_vars\"}"));
            Assert.Contains("\"alias\": \"Product Sales\"", Tool("Use epm_metadata with {\"action\": \"get_member\", \"dimension\": \"Account\", \"member\": \"Sales\"}"));
        }

        /// <summary>
        /// The sync writes the cache that epm_metadata (and the chat's EPM context) read, and leaves
        /// MetadataService's own cache readable.
        /// </summary>
        [Fact]
        public void EpmSyncMetadata()
        {
            // MetadataService refreshes its own cache first, so the final assertion shows the
            // tool's sync left that cache readable.
            var service = new MetadataService(Ribbon.CurrentSession);
            service.RefreshMetadataAsync("Vision").Wait();
            Assert.Contains("Dimensions  : 7", Tool("Use epm_sync_metadata with {\"action\": \"sync\", \"app_name\": \"Vision\"}"));
            // list_dims reads the cache the sync just wrote, marked "(Cached)", with the seven
            // dimensions in stored order.
            Assert.Equal("Dimensions in Vision (Cached): Account, Entity, Scenario, Version, Years, Product, Period", Tool("Use epm_metadata with {\"action\": \"list_dims\"}"));
            Assert.Equal(7, service.GetCachedMetadata("Vision").Dimensions.Count);
        }

        [Fact]
        public void AnalyzeSheetStructure()
        {
            // Scanning all five rows, the tool reports row 1 as the header band "1:1".
            Assert.Contains("\"headers\": \"1:1\"", Tool("Use analyze_sheet_structure with {\"scan_rows\": 5}"));
        }

        [Fact]
        public void SmartFillDown()
        {
            // The relative formula is filled down D2:D5, so D5 becomes =B5-C5, which is 160-90 =
            // 70.
            Assert.Contains("Success", Tool("Use smart_fill_down with {\"start_cell\": \"D2\", \"formula\": \"=B2-C2\", \"fill_range\": \"D2:D5\"}"));
            Assert.Equal("=B5-C5", Cells("D5").Formula);
            Assert.Equal(70.0, Cells("D5").Value2);
        }

        [Fact]
        public void SemanticFormat()
        {
            Tool("Use semantic_format with {\"range\": \"A1:C1\", \"style\": \"header\"}");
            Assert.True(Cells("B1").Font.Bold);
            // Font.Color holds an OLE colour integer, so white is compared after
            // ColorTranslator.ToOle.
            Assert.Equal(ColorTranslator.ToOle(Color.White), (int)Cells("B1").Font.Color);
        }

        [Fact]
        public void ReconcileDatasets()
        {
            // The target keys are Jan, Mar and May. Jan and Mar match (2), Feb and Apr appear only
            // in the source, and May appears only in the target.
            Cells("F1:G4").Value2 = new object[,] { { "Month", "Sales" }, { "Jan", 100.0 }, { "Mar", 140.0 }, { "May", 180.0 } };
            Assert.Equal("{\"matched_count\": 2, \"missing_in_target\": [\"Feb\", \"Apr\"], \"missing_in_source\": [\"May\"]}\n",
                Tool("Use reconcile_datasets with {\"source_range\": \"A1:C5\", \"target_range\": \"F1:G4\", \"key_column\": \"Month\"}"));
        }

        [Fact]
        public void ForecastTimeSeries()
        {
            // B2:B5 rises by 20 per row, so the two forecast periods are 180 and 200, written
            // directly under the data in B6:B7.
            Assert.StartsWith("Forecast data written to $B$6:$B$7", Tool("Use forecast_time_series with {\"data_range\": \"B2:B5\", \"periods\": 2}"));
            Assert.Equal(180.0, Cells("B6").Value2);
            Assert.Equal(200.0, Cells("B7").Value2);
            // One cell gives too few points, and the tool answers with an error string rather than
            // throwing.
            Assert.StartsWith("Error: Not enough numeric data", Tool("Use forecast_time_series with {\"data_range\": \"B2\"}"));
        }

        [Fact]
        public void FormatCells()
        {
            // Number format and italic count as two changes, and the range is reported in absolute
            // form.
            Assert.Equal("Applied 2 formatting change(s) to $B$2:$C$5.", Tool("Use format_cells with {\"range\": \"B2:C5\", \"number_format\": \"#,##0.00\", \"italic\": true}"));
            Assert.Equal("#,##0.00", Cells("C5").NumberFormat);
            Assert.True(Cells("C5").Font.Italic);
        }

        [Fact]
        public void AuditLogViewer()
        {
            // The activity logged here is what audit_log_viewer reads back as its newest line.
            ToolActivityTracker.LogActivity("Forecast", "Sales forecast for Q3 written");
            Assert.EndsWith("Forecast: Sales forecast for Q3 written", Tool("Use audit_log_viewer"));
        }

        [Fact]
        public void CacheCleanupPreviewsOldMetadata()
        {
            // Both files are under the Sync Metadata policy, but only the one backdated 40 days is
            // old enough to count as deletable.
            File.WriteAllText(Local("metadata_Vision.json"), "{}");
            File.WriteAllText(Local("metadata_Old.json"), "{}");
            File.SetLastWriteTime(Local("metadata_Old.json"), DateTime.Now.AddDays(-40));
            // dry_run reports one deletion, and the check after it shows the file was left in
            // place.
            Assert.Contains("Sync Metadata JSON                     1 deleted", Tool("Use cache_cleanup with {\"action\": \"dry_run\", \"policy_filter\": \"Sync Metadata\"}"));
            Assert.True(File.Exists(Local("metadata_Old.json")));
        }

        /// <summary>A memory is kept on disk and goes into the system prompt of later requests.</summary>
        [Fact]
        public void ManageMemory()
        {
            // A fresh AgentMemoryService reads from disk, so Single proves the note was saved
            // exactly once.
            Tool("Use manage_memory with {\"action\": \"add\", \"note\": \"The fiscal year starts in April\"}");
            Assert.Equal("The fiscal year starts in April", new AgentMemoryService().Memories.Single());
            // The list numbers memories from [0].
            Assert.Contains("[0] The fiscal year starts in April", Tool("Use manage_memory with {\"action\": \"list\"}"));
        }

        /// <summary>After tool use, a short "thanks" still sends the tool definitions the history needs.</summary>
        [Fact]
        public void ShortMessageAfterToolUseIsAccepted()
        {
            // The history now holds a tool call and its result, which the next request must carry
            // along with matching tool definitions.
            Tool("Use get_selection");
            Assert.StartsWith("You're welcome", Ask("thanks"));
        }

        /// <summary>
        /// A long history is trimmed without parting a tool call from its result: the call among
        /// the first messages kept, then the result at the start of the last ones kept.
        /// </summary>
        [Fact]
        public void TrimmedHistoryKeepsToolPairs()
        {
            // The two passes put one extra exchange before the tool pair, which moves it relative
            // to where trimming cuts.
            foreach (int asksBefore in new[] { 0, 1 })
            {
                _chat.StartNewSession();
                if (asksBefore > 0) Ask("Thank you");
                Tool("Use get_selection");
                while (_chat.GetHistory().Count < 40) Ask("Thank you " + _chat.GetHistory().Count);
                // An error from the provider here would mean the trimmed history was rejected.
                Assert.DoesNotContain("Claude Error", Ask("What is the total of Sales?"));
            }
        }

        /// <summary>Grid context handed in again replaces the earlier one.</summary>
        [Fact]
        public void GridContextIsReplaced()
        {
            // The second injection carries different content, so a surviving first one would be
            // detectable.
            _chat.InjectSystemContext("Users: 3");
            _chat.InjectSystemContext("Users: 5");
            Assert.Single(_chat.GetHistory(), m => m.Content.StartsWith("[BACKGROUND GRID CONTEXT]") && m.Content.Contains("Users: 5"));
            // Two messages in total shows the second injection replaced the first rather than
            // adding a third.
            Assert.Equal(2, _chat.GetHistory().Count);
        }

        /// <summary>A pasted picture reaches the model as an image block, also after an unanswered turn.</summary>
        [Fact]
        public void PastedImageReachesTheModel()
        {
            var ms = new MemoryStream();
            // A blank 40×30 bitmap saved as JPEG gives a real image whose size the stub can
            // report.
            new Bitmap(40, 30).Save(ms, ImageFormat.Jpeg);
            // Adding an unanswered user turn directly to the history makes the new request follow
            // another user message.
            _chat.GetHistory().Add(new ChatMessage { Role = "user", Content = "Excel closed before this was answered" });
            string answer = _chat.ProcessUserRequestAsync("What does this show?", Convert.ToBase64String(ms.ToArray()), "image/jpeg").Result;
            // The stub describes the size and media type it received, which proves the image block
            // reached it.
            Assert.Equal("The image you sent is a 40×30 pixel image/jpeg picture.", answer);
        }
    }
}
