using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls.Wpf;
using Captain_EPM_Addin.UI.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>
    /// The Administration jobs: file repository and its clean-up, snapshots and OCI backups,
    /// substitution variables with where-used, EPM users and health, each from its ribbon button
    /// (the snapshot view model where WPF cannot run).
    /// </summary>
    public class AdminTests
    {
        private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private static Form Open(string title) => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title);

        private static void Click(Control root, string text) =>
            All(root).OfType<Button>().First(b => b.Text.Replace("&", "") == text && b.Enabled).PerformClick();

        /// <summary>A step that clicks a button of a dialog once the dialog is open.</summary>
        private static (Func<bool>, Action) Answer(string title, string button) => (() => Open(title) != null, () => Click(Open(title), button));

        /// <summary>
        /// Plays a user through the dialogs a job opens: each tick posts the next step once it is
        /// ready (posted, as Mono's timer does not tick again while a step's own dialog is open).
        /// </summary>
        private static System.Windows.Forms.Timer Play(params (Func<bool> Ready, Action Act)[] steps)
        {
            int i = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) => { if (i < steps.Length && steps[i].Ready()) { var act = steps[i++].Act; SynchronizationContext.Current.Post(_ => act(), null); } };
            timer.Start();
            return timer;
        }

        private static void WithSession(Action<Servers.StubServer, EpmClient> job)
        {
            var epm = Stand.Start("epm");
            var env = new TestEnvironment(ui: true, excel: new ExcelStandIn.ExcelApplication(), epm: epm);
            try
            {
                job(epm, Ribbon.CurrentSession);
            }
            finally
            {
                env.Dispose();
                epm.Stop();
            }
        }

        // Off the UI thread: the client's awaits would wait for the UI context this test blocks.
        private static List<string> RepositoryNames(EpmClient client) =>
            JObject.Parse(Task.Run(() => client.ListFilesAsync()).Result)["items"].Select(i => (string)i["name"]).ToList();

        /// <summary>Opens File Repository from the ribbon and waits until it lists what EPM holds.</summary>
        private static (Form form, Label status, int count) OpenRepository(EpmClient client)
        {
            int before = RepositoryNames(client).Count;
            new Ribbon().OnFileRepository(null);
            var form = Open("File Repository");
            var status = All(form).OfType<Label>().Last(l => l.Text.EndsWith("files found") || l.Text.StartsWith("Loading"));
            Assert.True(Stand.PumpUntil(() => status.Text == before + " files found"));
            return (form, status, before);
        }

        /// <summary>File Repository lists the files with folders; deleting a selected file asks first, then reloads the list.</summary>
        [Fact]
        public void FileRepositoryDeletesTheSelectedFile()
        {
            WithSession((epm, client) =>
            {
                var (form, status, before) = OpenRepository(client);
                Assert.Contains("outbox", All(form).OfType<TreeView>().Single().Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Name));

                var list = All(form).OfType<ListView>().Single();
                list.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == "Vision_Baseline.zip").Selected = true;
                using (Play(Answer("Confirm Delete", "Yes")))
                {
                    Click(form, "Delete");
                    Assert.True(Stand.PumpUntil(() => status.Text == (before - 1) + " files found"));
                }
                Assert.DoesNotContain("Vision_Baseline.zip", RepositoryNames(client));
            });
        }

        /// <summary>Cleanup scans for files older than 30 days by folder, bulk-deletes them and the repository list reloads.</summary>
        [Fact]
        public void CleanupDeletesOldFilesByFolder()
        {
            WithSession((epm, client) =>
            {
                var (form, status, before) = OpenRepository(client);

                ListView folders = null;
                string scanned = null;
                using (Play(
                    (() => Open("Bulk Clean File Repository") != null, () =>
                    {
                        var clean = Open("Bulk Clean File Repository");
                        All(clean).OfType<NumericUpDown>().Single().Value = 30;
                        folders = All(clean).OfType<ListView>().Single();
                        Click(clean, "Scan Repository");
                    }),
                    (() => folders?.Items.Count > 0, () =>
                    {
                        scanned = string.Join(",", folders.Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.SubItems[1].Text));
                        Click(Open("Bulk Clean File Repository"), "Bulk Delete");
                    }),
                    Answer("Confirm Bulk Delete", "Yes"),
                    Answer("Cleanup Finished", "OK")))
                {
                    Click(form, "Cleanup");
                    Assert.True(Stand.PumpUntil(() => status.Text == (before - 2) + " files found"));
                }
                Assert.Equal("outbox:2", scanned);
                Assert.DoesNotContain(RepositoryNames(client), n => n == "outbox/Archive_2023.csv" || n == "outbox/DataExport_FY23.csv");
            });
        }

        /// <summary>
        /// The snapshot manager's view model (SnapshotManagerView is WPF): lists the LCM snapshots
        /// and the OCI backups, restores a backup under the suggested name, which then shows in the
        /// list, and deletes it. Selection goes to the fields, as the WPF setters need PresentationCore.
        /// </summary>
        [Fact]
        public void SnapshotsListRestoreAndDelete()
        {
            WithSession((epm, client) =>
            {
                var vm = new SnapshotViewModel();
                void Select(string field, object item) => typeof(SnapshotViewModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, item);
                vm.Initialize(client);
                Assert.True(Stand.PumpUntil(() => vm.StatusMessage == "Loaded 1 snapshots."));
                Assert.Equal("Vision_Baseline.zip", vm.Snapshots.Single().Name);

                vm.RefreshOciBackupsCommand.Execute(null);
                Assert.True(Stand.PumpUntil(() => vm.StatusMessage == "Loaded 3 OCI Backups."));
                Select("_selectedOciBackup", vm.OciBackups[1]);
                using (Play(Answer("Restore OCI Backup", "OK")))
                    vm.RestoreOciBackupCommand.Execute(null);
                Assert.True(Stand.PumpUntil(() => vm.StatusMessage?.StartsWith("Restore job started") == true));
                Assert.True(Stand.PumpUntil(() =>
                {
                    if (!vm.IsBusy && vm.Snapshots.Count < 2) vm.RefreshCommand.Execute(null);
                    return vm.Snapshots.Count == 2;
                }));

                Select("_selectedSnapshot", vm.Snapshots.Single(s => s.Name.StartsWith("Restored_")));
                vm.DeleteCommand.Execute(null);
                Assert.True(Stand.PumpUntil(() => vm.StatusMessage == "Loaded 1 snapshots."));
                Assert.DoesNotContain(RepositoryNames(client), n => n.StartsWith("Restored_"));
            });
        }

        /// <summary>
        /// Substitution Variables lists the variables with plan types; two edited values are saved
        /// to EPM and their last-modified notes kept locally; a monthly tag never saved is overdue.
        /// </summary>
        [Fact]
        public void SubVarsSaveEditedValuesAndMarkOverdue()
        {
            WithSession((epm, client) =>
            {
                new Ribbon().OnSubVars(null);
                var form = Open("Substitution Variables");
                var grid = All(form).OfType<DataGridView>().Single();
                Assert.True(Stand.PumpUntil(() => grid.Rows.Count == 6));
                DataGridViewRow Row(string name) => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == name);
                Assert.Equal("Plan1", Row("CurMonth").Cells["PlanType"].Value);

                Row("LegacyPeriod").Cells["IsMonthly"].Value = true;
                Row("CurYear").Cells["Value"].Value = "FY26";
                Row("BudYear").Cells["Value"].Value = "FY27";
                var save = All(form).OfType<Button>().Single(b => b.Text == "Save Changes");
                bool saved = false;
                using (Play(Answer("Confirm", "Yes"), (() => Open("Success") != null, () => { Click(Open("Success"), "OK"); saved = true; })))
                {
                    save.PerformClick();
                    Assert.True(Stand.PumpUntil(() => saved && save.Enabled && grid.Rows.Count == 6));
                }

                var vars = JObject.Parse(Task.Run(() => client.GetSubstitutionVariablesAsync("Vision")).Result)["items"];
                Assert.Equal("FY27", (string)vars.Single(v => (string)v["name"] == "BudYear")["value"]);
                var notes = new SubVarMetadataService();
                Assert.Equal(DateTime.Now.Date, notes.GetMetadata("Vision", "ALL", "CurYear").LastModified?.ToLocalTime().Date);
                Assert.Equal("Monthly", notes.GetMetadata("Vision", "ALL", "LegacyPeriod").MaintenanceTag);
                Assert.Equal("Maintenance Overdue", Row("LegacyPeriod").Cells["Name"].ToolTipText);
            });
        }

        /// <summary>
        /// Where-used: after Sync Metadata downloads the CaptainEPM snapshot, Trace Usage on CurYear
        /// finds the form, rules and reports that use it, and the usage report exports them to a
        /// new sheet.
        /// </summary>
        [Fact]
        public void TraceUsageReportsAndExportsWhereAVariableIsUsed()
        {
            WithSession((epm, client) =>
            {
                bool synced = false;
                using (Play((() => Open("Captain EPM - Sync Metadata") != null, () => { Click(Open("Captain EPM - Sync Metadata"), "OK"); synced = true; })))
                {
                    new Ribbon().OnSyncMetadata(null);
                    Assert.True(Stand.PumpUntil(() => synced));
                }
                new Ribbon().OnSubVars(null);
                var form = Open("Substitution Variables");
                var grid = All(form).OfType<DataGridView>().Single();
                Assert.True(Stand.PumpUntil(() => grid.Rows.Count == 6));
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == "CurYear").Cells[0];

                List<string> found = null;
                using (Play(
                    (() => Open("Usage Report: CurYear") != null, () =>
                    {
                        var report = Open("Usage Report: CurYear");
                        found = All(report).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + ": " + r.Cells[1].Value).ToList();
                        Click(report, "Export");
                    }),
                    Answer("Export Success", "OK"),
                    (() => Open("Export Success") == null, () => Open("Usage Report: CurYear").Close())))
                {
                    Click(form, "Trace Usage");
                }

                Assert.Contains("Data Form: PnL Review", found);
                Assert.Contains("Business Rule: CopyActualToForecast", found);
                Assert.Contains(found, f => f.StartsWith("Report: "));
                var sheet = (Excel.Worksheet)Globals.ThisAddIn.Application.Worksheets["CurYear"];
                Assert.Equal(found.Count + 1, (int)sheet.UsedRange.Rows.Count);
            });
        }

        /// <summary>EPM Users shows roles, groups and last logins; the savings filter exports its users to a new sheet.</summary>
        [Fact]
        public void UsersSavingsFilterExportsToASheet()
        {
            WithSession((epm, client) =>
            {
                new Ribbon().OnUsers(null);
                var form = Application.OpenForms.OfType<UserManagerForm>().Single();
                var grid = All(form).OfType<DataGridView>().Single();
                Assert.True(Stand.PumpUntil(() => grid.Rows.Count == 5));
                var savings = All(form).OfType<Label>().Single(l => l.Text.StartsWith("Potential Savings"));
                Assert.Equal("Potential Savings: 1 licenses", savings.Text);

                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(savings, new object[] { EventArgs.Empty });
                using (Play(Answer("", "OK")))
                    Click(form, "Export to Excel");

                var sheet = (Excel.Worksheet)Globals.ThisAddIn.Application.Worksheets["Potential Savings"];
                Assert.Equal("kpatel", (string)((Excel.Range)sheet.Cells[2, 1]).Value2);
                Assert.Equal("Never", (string)((Excel.Range)sheet.Cells[2, 5]).Value2);
            });
        }

        /// <summary>Health shows online with the stand-in up and offline once it is down.</summary>
        [Fact]
        public void HealthShowsOnlineThenOffline()
        {
            WithSession((epm, client) =>
            {
                string Status()
                {
                    var form = Application.OpenForms.OfType<HealthForm>().Single();
                    var label = All(form).OfType<Label>().Single(l => l.Text.StartsWith("●") || l.Text.StartsWith("Checking"));
                    return Stand.PumpUntil(() => label.Text.StartsWith("●")) ? label.Text : null;
                }

                new Ribbon().OnHealth(null);
                Assert.StartsWith("● Online", Status());
                Application.OpenForms.OfType<HealthForm>().Single().Close();

                epm.Stop();
                new Ribbon().OnHealth(null);
                Assert.Equal("● Offline", Status());
            });
        }
    }
}
