/*
 * Lets the user find repository files older than a chosen number of days and delete them in bulk,
 * grouped by first path segment. ScanRepository fetches the file listing as JSON from _client and
 * parses it on a worker thread. It keeps entries whose modification time falls before the cutoff
 * in _matchingFiles and shows one checked row per folder with its match count. BulkDeleteFiles
 * takes the files under the checked folders from _matchingFiles, asks for confirmation and deletes
 * them one by one, so a scan must run before a delete. SafeUpdate routes UI changes to the form's
 * thread, and the overlay covers the body while either operation runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Forms;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.UI.Forms
{
    public class CleanRepositoryForm : CaptainForm
    {
        private global::Captain_EPM_Addin.Core.EpmClient _client;
        private Label lblStatus = null!;
        private ModernButton btnScan = null!;
        private ModernButton btnDelete = null!;
        private ModernButton btnCancel = null!;
        private NumericUpDown numDays = null!;
        private ListView listFolders = null!;
        private Controls.WaveProgressOverlay _progressOverlay = null!;
        /// <summary>
        /// Every entry that had a name and a type in the last successful scan, whatever its age;
        /// its contents are replaced only after parsing succeeds.
        /// </summary>
        private List<EpmFileItem> _repositoryFiles = new List<EpmFileItem>();
        /// <summary>
        /// Subset of _repositoryFiles with a known modification time before the cutoff;
        /// BulkDeleteFiles picks its files from here rather than from a new listing, so it acts on
        /// the most recent scan.
        /// </summary>
        private List<EpmFileItem> _matchingFiles = new List<EpmFileItem>();

        public CleanRepositoryForm(global::Captain_EPM_Addin.Core.EpmClient client)
        {
            _client = client;
            InitializeComponent();
            ThemeManager.ApplyDarkTheme(this);
            SetupModernUI();
        }

        private void InitializeComponent()
        {
            this.Text = "Bulk Clean File Repository";
            this.Size = new Size(950, 650);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
        }

        private void SetupModernUI()
        {
            ContentPanel.Padding = new Padding(0);
            ContentPanel.BackColor = ThemeManager.Dark.Background;

            // Top panel for search controls
            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = ThemeManager.Dark.Surface, Padding = new Padding(15) };
            topPanel.Paint += (s, e) =>
            {
                using (Pen p = new Pen(ThemeManager.Dark.Border, 1))
                    e.Graphics.DrawLine(p, 0, topPanel.Height - 1, topPanel.Width, topPanel.Height - 1);
            };

            Label lblSearchDays = new Label { Text = "Delete files older than (days):", Font = new Font("Segoe UI", 10F), ForeColor = ThemeManager.Dark.TextPrimary, Location = new Point(15, 25), AutoSize = true };
            // Accepts 1 to 3650 days, starting at 30; ScanRepository reads the value once when a
            // scan starts, so a later change has no effect until the next scan.
            numDays = new NumericUpDown { Location = new Point(260, 23), Width = 80, Minimum = 1, Maximum = 3650, Value = 30, Font = new Font("Segoe UI", 10F), BackColor = Color.White, ForeColor = Color.Black, BorderStyle = BorderStyle.FixedSingle };
            btnScan = new ModernButton { Text = "Scan Repository", Style = ModernButton.ButtonStyle.DarkPrimary, Width = 140, Height = 34, Location = new Point(360, 20) };
            btnScan.Click += async (s, e) => await ScanRepository();

            Label lblInstr = new Label { Text = "Scan the repository first to preview files before deleting.", Font = new Font("Segoe UI", 9F, FontStyle.Italic), ForeColor = ThemeManager.Dark.TextMuted, Location = new Point(520, 28), AutoSize = true };

            topPanel.Controls.AddRange(new Control[] { lblSearchDays, numDays, btnScan, lblInstr });
            AddBodyControl(topPanel);

            // Bottom panel for selection count and buttons
            Panel bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 60, Width = this.ClientSize.Width, BackColor = ThemeManager.Dark.Surface, Padding = new Padding(15) };
            bottomPanel.Paint += (s, e) =>
            {
                using (Pen p = new Pen(ThemeManager.Dark.Border, 1))
                    e.Graphics.DrawLine(p, 0, 0, bottomPanel.Width, 0);
            };

            lblStatus = new Label { Text = "Ready to scan.", Font = new Font("Segoe UI", 9F), ForeColor = ThemeManager.Dark.TextSecondary, Location = new Point(15, 20), AutoSize = true };

            btnCancel = new ModernButton { Text = "Cancel", Style = ModernButton.ButtonStyle.DarkGhost, Width = 90, Height = 34, Location = new Point(this.ClientSize.Width - 110, 13), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnCancel.Click += (s, e) => this.Close();

            // Starts disabled. The ItemChecked handler enables it when at least one folder is
            // checked, and a scan that finds matches enables it. It is disabled again while a scan
            // or deletion runs.
            btnDelete = new ModernButton { Text = "Bulk Delete", Style = ModernButton.ButtonStyle.Danger, Width = 120, Height = 34, Location = new Point(this.ClientSize.Width - 240, 13), Anchor = AnchorStyles.Top | AnchorStyles.Right, Enabled = false };
            btnDelete.Click += async (s, e) => await BulkDeleteFiles();

            bottomPanel.Controls.AddRange(new Control[] { lblStatus, btnDelete, btnCancel });
            AddBodyControl(bottomPanel);

            // Main Content - large dominant ListView border
            Panel innerPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.Dark.Surface, Padding = new Padding(1) };

            Label lblFolders = new Label { Text = "Select Folders to Clean", Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = ThemeManager.Dark.TextPrimary, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 10, 0, 10) };

            listFolders = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                CheckBoxes = true,
                FullRowSelect = true,
                BorderStyle = BorderStyle.None,
                AllowColumnReorder = true,
                Font = new Font("Segoe UI", 9.5F)
            };
            listFolders.Columns.Add("Folder", 250);
            listFolders.Columns.Add("Files to Delete", 150);

            ThemeManager.StyleDarkListView(listFolders);

            // Recomputes the total from all checked rows on every change instead of keeping a
            // running sum, so the label stays correct in any toggle order; rows with counts 4 and
            // 7 both checked give "11 files across 2 folders".
            listFolders.ItemChecked += (s, e) =>
            {
                // Count selected files based on matched counters
                int totalSelectedFiles = 0;
                foreach (ListViewItem item in listFolders.CheckedItems)
                {
                    // Column 1 holds the match count written by ScanRepository; text that does not
                    // parse adds nothing.
                    if (int.TryParse(item.SubItems[1].Text, out int count))
                    {
                        totalSelectedFiles += count;
                    }
                }
                btnDelete.Enabled = listFolders.CheckedItems.Count > 0;
                lblStatus.Text = $"{totalSelectedFiles} files across {listFolders.CheckedItems.Count} folders selected for bulk deletion.";
            };

            // Adjust childen columns width
            listFolders.Resize += (s, e) =>
            {
                if (listFolders.Columns.Count > 0)
                {
                    // Gives the Folder column whatever width column 1 leaves, less 5 pixels: a
                    // client width of 900 yields 900 - 150 - 5 = 745.
                    listFolders.Columns[0].Width = listFolders.ClientSize.Width - listFolders.Columns[1].Width - 5;
                }
            };

            // The list is added before its caption because WinForms docks from the back of the
            // z-order forward, so the later-added Top label is docked first and the Fill list
            // takes the space below it.
            innerPanel.Controls.Add(listFolders);
            innerPanel.Controls.Add(lblFolders);
            AddBodyControl(innerPanel);
            // Brought to the front so it is docked after the top and bottom panels and fills only
            // the space between them.
            innerPanel.BringToFront();

            // Hidden until a scan or deletion starts; docked Fill and brought to the front, it
            // covers the body while shown.
            _progressOverlay = new Controls.WaveProgressOverlay { Visible = false, Dock = DockStyle.Fill };
            AddBodyControl(_progressOverlay);
            _progressOverlay.BringToFront();
        }

        /// <summary>
        /// Runs action on the form's UI thread, either inline when already there or through Invoke.
        /// Invoke blocks the caller until the action finishes, so values captured by the lambda are
        /// read at call time.
        /// </summary>
        private void SafeUpdate(Action action)
        {
            // Drops the update, with nothing queued, once the form is disposed or before its
            // window handle exists, since Invoke needs a live handle.
            if (this.IsDisposed || !this.IsHandleCreated) return;

            if (this.InvokeRequired)
            {
                this.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Rebuilds the folder list for the current day count. Rows are cleared and buttons
        /// disabled first, then the listing is fetched and parsed. Only after parsing succeeds are
        /// the shared lists replaced and rows added. The finally block re-enables Scan and hides
        /// the overlay on every path, including errors and the no-match case.
        /// </summary>
        private async Task ScanRepository()
        {
            SafeUpdate(() =>
            {
                lblStatus.Text = "Scanning repository for old files...";
                btnScan.Enabled = false;
                btnDelete.Enabled = false;
                _progressOverlay.TitleText = "Scanning Repository...";
                _progressOverlay.UpdateStatus("Retrieving file lists...");
                // -1 is set for the scan, where no count is known; deletion sets 0 to 100 instead.
                _progressOverlay.ProgressPercentage = -1;
                _progressOverlay.Visible = true;

                listFolders.BeginUpdate();
                listFolders.Items.Clear();
                listFolders.EndUpdate();
            });

            try
            {
                int maxDays = (int)numDays.Value;
                // The cutoff uses local time, matching the LocalDateTime conversions below: with
                // 30 days, a file modified 31 days ago qualifies and one modified 29 days ago does
                // not.
                DateTime cutoffDate = DateTime.Now.AddDays(-maxDays);

                string json = await _client.ListFilesAsync();
                Dictionary<string, int> folderMatchCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                List<EpmFileItem> tempRepoFiles = new List<EpmFileItem>();
                List<EpmFileItem> tempMatchingFiles = new List<EpmFileItem>();

                // Parsing runs on a thread pool thread. The temporary lists and dictionary are
                // touched only by this task until the await completes, and a parse exception
                // propagates out of the await into the catch below.
                await Task.Run(() =>
                {
                    var root = JObject.Parse(json);
                    var items = root["items"];
                    // A response without an items array yields no entries and ends in the no-match
                    // message.
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            string? name = item["name"]?.ToString();
                            string? type = item["type"]?.ToString();

                            // Entries missing a name or a type are dropped and appear in neither
                            // list.
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(type))
                            {
                                long size = 0;
                                // A missing or non-numeric size stays 0 and is shown as "0 B".
                                if (long.TryParse(item["size"]?.ToString(), out long s))
                                    size = s;

                                DateTime? modifiedTime = null;

                                // The first key present wins in this order, so an entry with both
                                // "time" and "date" uses "time".
                                string? timeVal = item["time"]?.ToString()
                                               ?? item["lastModifiedTime"]?.ToString()
                                               ?? item["lastmodifiedtime"]?.ToString()
                                               ?? item["modified"]?.ToString()
                                               ?? item["creationTime"]?.ToString()
                                               ?? item["date"]?.ToString();

                                if (!string.IsNullOrEmpty(timeVal))
                                {
                                    // Numeric values are Unix timestamps, read as milliseconds, else as seconds
                                    if (long.TryParse(timeVal, out long epoch))
                                    {
                                        try
                                        {
                                            // A value of ten digits or fewer is read as seconds,
                                            // a longer one as milliseconds. The seconds fallback
                                            // runs only when the value is outside the millisecond
                                            // range, and an error there leaves the time null.
                                            modifiedTime = (epoch < 10000000000L ? DateTimeOffset.FromUnixTimeSeconds(epoch) : DateTimeOffset.FromUnixTimeMilliseconds(epoch)).LocalDateTime;
                                        }
                                        catch (ArgumentOutOfRangeException)
                                        {
                                            try
                                            {
                                                modifiedTime = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Removes the zone markers so the rest parses as a plain
                                        // date and time; the parsed clock value is kept as
                                        // written, with no UTC-to-local conversion.
                                        string cleanTime = timeVal.Replace(" UTC", "").Replace(" GMT", "").Replace("+00:00", "").Trim();
                                        if (DateTime.TryParse(cleanTime, out DateTime parsedTime))
                                        {
                                            modifiedTime = parsedTime;
                                        }
                                        else if (DateTime.TryParseExact(cleanTime, new[] { "ddd MMM dd HH:mm:ss yyyy", "yyyy-MM-ddTHH:mm:ssZ" },
                                                System.Globalization.CultureInfo.InvariantCulture,
                                                System.Globalization.DateTimeStyles.None, out DateTime parsedExact))
                                        {
                                            modifiedTime = parsedExact;
                                        }
                                    }
                                }

                                // One object per entry is shared by both lists, so the same
                                // instance appears in _repositoryFiles and _matchingFiles.
                                EpmFileItem fileObj = new EpmFileItem
                                {
                                    Name = name,
                                    SizeBytes = size,
                                    SizeDisplay = FormatBytes(size),
                                    ModifiedTime = modifiedTime
                                };
                                tempRepoFiles.Add(fileObj);

                                // An entry whose time could not be read never matches, so it is
                                // never offered for deletion; the comparison is strict, so a time
                                // equal to the cutoff is kept.
                                if (modifiedTime != null && modifiedTime < cutoffDate)
                                {
                                    tempMatchingFiles.Add(fileObj);

                                    // Groups by the first path segment: "logs/app/a.txt" counts
                                    // under "logs", and "a.txt" with no slash counts under "ROOT".
                                    // BulkDeleteFiles repeats this rule, so both places must
                                    // change together.
                                    string folderName = "ROOT";
                                    if (name.Contains("/"))
                                    {
                                        folderName = name.Split('/')[0];
                                    }

                                    // The dictionary ignores case, so "Logs/x" and "logs/y" add to
                                    // the same count under whichever spelling came first.
                                    if (folderMatchCounts.ContainsKey(folderName))
                                        folderMatchCounts[folderName]++;
                                    else
                                        folderMatchCounts[folderName] = 1;
                                }
                            }
                        }
                    }
                });

                // Safe list assignments
                _repositoryFiles.Clear();
                // Replacing the contents only after the parse completes means a failed scan leaves
                // the previous lists in place.
                _matchingFiles.Clear();
                _repositoryFiles.AddRange(tempRepoFiles);
                _matchingFiles.AddRange(tempMatchingFiles);

                SafeUpdate(() =>
                {
                    // With no match the list stays empty and Delete disabled; the return leaves
                    // only this lambda, so the finally block still restores Scan.
                    if (folderMatchCounts.Count == 0)
                    {
                        lblStatus.Text = "No files found older than " + maxDays.ToString() + " days.";
                        DarkMessageBoxForm.Show($"No files were found that are older than {maxDays} days.\n\nAll existing files in the repository appear to be more recent than your selected cutoff date.",
                            "Scan Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    listFolders.BeginUpdate();
                    // Rows are added in folder-name order, each with its count as the text the
                    // ItemChecked handler parses.
                    foreach (var kvp in folderMatchCounts.OrderBy(k => k.Key))
                    {
                        var listItem = new ListViewItem(kvp.Key);
                        listItem.SubItems.Add(kvp.Value.ToString());
                        // Every folder starts checked, so deleting right after a scan targets all
                        // matches.
                        listItem.Checked = true;
                        listFolders.Items.Add(listItem);
                    }
                    listFolders.EndUpdate();

                    btnDelete.Enabled = folderMatchCounts.Count > 0;
                    // Written after the rows are added, this summary replaces any status text set
                    // while they were being added.
                    lblStatus.Text = $"Found {_matchingFiles.Count} files slated for deletion across {folderMatchCounts.Count} folders.";
                });
            }
            catch (Exception ex)
            {
                // Any failure in fetching or parsing lands here; the rows were cleared at the
                // start, so the list stays empty.
                SafeUpdate(() =>
                {
                    lblStatus.Text = "Error scanning repository.";
                    DarkMessageBoxForm.Show("Error: " + ex.Message, "Scan Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
            finally
            {
                SafeUpdate(() =>
                {
                    btnScan.Enabled = true;
                    _progressOverlay.Visible = false;
                });
            }
        }

        /// <summary>
        /// Deletes the scanned files that belong to the checked folders. It asks for confirmation
        /// before changing any control and deletes one file at a time, counting successes and
        /// failures. It then reports the totals and closes the form.
        /// </summary>
        private async Task BulkDeleteFiles()
        {
            List<string> selectedFolders = listFolders.CheckedItems
                .Cast<ListViewItem>()
                .Select(i => i.Text)
                .ToList();

            if (selectedFolders.Count == 0) return;

            // Identify precise files to purge under the checked folders from our matched scan list
            List<string> filesToDelete = new List<string>();

            foreach (var f in _matchingFiles)
            {
                // Same folder rule as ScanRepository, compared without case, so checked "logs"
                // picks "logs/a.txt" and "LOGS/b.txt" but not "a.txt".
                string folderName = f.Name.Contains("/") ? f.Name.Split('/')[0] : "ROOT";
                if (selectedFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase))
                {
                    filesToDelete.Add(f.Name);
                }
            }

            // With nothing to delete, no confirmation is shown and nothing changes.
            if (filesToDelete.Count == 0) return;

            int totalToDelete = filesToDelete.Count;

            // Only an explicit Yes continues; No or closing the dialog returns before any control
            // is disabled.
            if (DarkMessageBoxForm.Show($"WARNING: You are about to permanently delete {totalToDelete} files across {selectedFolders.Count} folders.\n\nThis action cannot be undone.\nProceed?",
                    "Confirm Bulk Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            SafeUpdate(() =>
            {
                btnScan.Enabled = false;
                btnDelete.Enabled = false;
                // Cancel is disabled too, so the form cannot be closed through it while deletions
                // run.
                btnCancel.Enabled = false;

                _progressOverlay.TitleText = "Cleaning Old Files...";
                _progressOverlay.UpdateStatus("Initializing deletion...");
                _progressOverlay.ProgressPercentage = 0;
                _progressOverlay.Visible = true;
                lblStatus.Text = $"Deleting {totalToDelete} files...";
            });

            int successCount = 0;
            int errorCount = 0;
            int processedCount = 0;

            // Files are deleted in sequence, each call awaited, so only one request is outstanding
            // at a time.
            foreach (var filePath in filesToDelete)
            {
                try
                {
                    await _client.DeleteFileAsync(filePath);
                    successCount++;
                }
                catch
                {
                    // A failed delete is only counted and the loop moves on; the file name and
                    // error are not kept.
                    errorCount++;
                }

                processedCount++;
                // Progress refreshes every fifth file and on the last one: with 12 files, updates
                // come at 5 (41%), 10 (83%) and 12 (100%), the percent truncated by the int cast.
                if (processedCount % 5 == 0 || processedCount == totalToDelete)
                {
                    int percent = (int)(processedCount * 100d / totalToDelete);
                    // SafeUpdate runs synchronously, so the lambda reads processedCount before the
                    // next iteration changes it.
                    SafeUpdate(() =>
                    {
                        _progressOverlay.ProgressPercentage = percent;
                        _progressOverlay.UpdateStatus($"Deleted {processedCount} of {totalToDelete}...");
                        lblStatus.Text = $"Deleting {processedCount}/{totalToDelete} files...";
                    });
                }
            }

            SafeUpdate(() =>
            {
                btnCancel.Enabled = true;
                btnScan.Enabled = true;
                _progressOverlay.ProgressPercentage = -1;
                _progressOverlay.TitleText = "Loading Investigation Data...";
                _progressOverlay.Visible = false;
                // Rows are cleared because their files may be gone; the form closes right after in
                // any case.
                listFolders.Items.Clear();

                string summary = $"Bulk delete complete.\nDeleted: {successCount}\nErrors: {errorCount}";
                lblStatus.Text = summary.Replace("\n", " ");
                DarkMessageBoxForm.Show(summary, "Cleanup Finished",
                    MessageBoxButtons.OK,
                    errorCount == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                // The form closes with OK whether or not some deletions failed; the error count
                // appears only in the message box and status text.
                DialogResult = DialogResult.OK;
                this.Close();
            });
        }

        /// <summary>
        /// Formats a byte count with up to two decimals in the largest unit reached: 1536 passes
        /// the loop once, num = 1.5, place = 1, giving "1.5 KB"; 500 skips the loop and gives "500
        /// B".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            // Negative counts show a dash instead of a size.
            if (bytes < 0) return "—";
            string[] suf = { "B", "KB", "MB", "GB", "TB" };
            int place = 0;
            double num = (double)bytes;
            if (bytes >= 1024)
            {
                place = 0;
                // Each pass divides the integer count by 1024 and keeps that step's fractional
                // value in num: 1572864 gives num 1536 then 1.5 and stops at place 2, giving "1.5
                // MB".
                while ((long)(bytes / 1024) > 0)
                {
                    num = bytes / 1024.0;
                    place++;
                    bytes /= 1024;
                }
            }
            return String.Format("{0:0.##} {1}", num, suf[place]);
        }

        /// <summary>
        /// One parsed repository entry; ModifiedTime is null when no time field could be read,
        /// which keeps the entry out of the match list.
        /// </summary>
        private class EpmFileItem
        {
            public string Name { get; set; } = null!;
            public string SizeDisplay { get; set; } = null!;
            public long SizeBytes { get; set; }
            public DateTime? ModifiedTime { get; set; }
        }

    }
}
