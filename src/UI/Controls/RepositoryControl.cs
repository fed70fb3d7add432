/*
 * A Windows Forms user control that lists files from an EPM client, groups them into a one-level
 * folder tree, and lets the user upload, download, delete and clean up files. LoadFiles asks the
 * client for the listing, parses the JSON "items" array into the _allItems cache, then rebuilds
 * the tree and shows the root files. Selecting a tree node re-filters that cache locally without
 * another service call. Each list row's Tag holds the full remote name, which download and delete
 * send back to the client. Upload and delete call LoadFiles after success, and every operation
 * uses _client, which is set through the second constructor or SetClient.
 */
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Forms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Captain_EPM_Addin.UI.Controls
{
    public class RepositoryControl : UserControl
    {
        private TreeView treeFolders;
        private ListView listFiles;
        private ModernButton btnRefresh;
        private ModernButton btnUpload;
        private ModernButton btnDownload;
        private ModernButton btnDelete;
        private ModernButton btnCleanup;
        private Label lblStatus;
        private LoadingSpinner spinner;
        /// <summary>
        /// Shared by every operation and passed on to the cleanup form; the parameterless
        /// constructor leaves it null until SetClient is called.
        /// </summary>
        private EpmClient _client;
        /// <summary>
        /// Cache of the last listing. LoadFiles clears and refills it, and FilterFilesByFolder and
        /// BuildFolderTree only read it, so switching folders costs no network call.
        /// </summary>
        private List<EpmFileItem> _allItems = new List<EpmFileItem>();
        /// <summary>
        /// Keeps the current sort column and direction between header clicks so a second click on
        /// the same column can reverse the order.
        /// </summary>
        private ListViewItemComparer _lvwColumnSorter;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// One parsed listing entry. SizeBytes is -1 when the service gave no parseable size, and
        /// ModifiedDate is null when no timestamp could be read.
        /// </summary>
        private class EpmFileItem
        {
            public string Name { get; set; }
            public string SizeDisplay { get; set; }
            public long SizeBytes { get; set; }
            public DateTime? ModifiedDate { get; set; }
        }

        public RepositoryControl()
        {
            InitializeComponent();
            SetupModernUI();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the whole UI exists before the client is
        /// stored.
        /// </summary>
        public RepositoryControl(EpmClient client) : this()
        {
            _client = client;
        }

        public void SetClient(EpmClient client)
        {
            _client = client;
        }

        private void SetupModernUI()
        {
            Dock = DockStyle.Fill;
            BackColor = ThemeManager.Dark.Background;
            ForeColor = ThemeManager.Dark.TextPrimary;

            var header = new ModernHeaderPanel
            {
                Title = "File Repository",
                Subtitle = "Manage EPM Cloud files",
                Icon = "",
                Height = 70,
                Dock = DockStyle.Top
            };
            Controls.Add(header);

            var toolbar = new Panel
            {
                Height = 52,
                Dock = DockStyle.Top,
                BackColor = Color.White,
                Padding = new Padding(ThemeManager.SpacingSM)
            };
            // Draws a one-pixel line along the bottom edge as the toolbar's lower border.
            toolbar.Paint += (s, e) => {
                using (var pen = new Pen(ThemeManager.BorderColor))
                    e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
            };

            // Toolbar buttons use absolute locations rather than docking, so widening one means
            // shifting the X position of every button to its right.
            btnRefresh = new ModernButton { Text = "Refresh", Style = ModernButton.ButtonStyle.Secondary, Width = 90, Location = new Point(ThemeManager.SpacingSM, 8) };
            btnRefresh.Click += async (s, e) => await LoadFiles();

            btnUpload = new ModernButton { Text = "Upload", Style = ModernButton.ButtonStyle.Primary, Width = 80, Location = new Point(95, 8) };
            btnUpload.Click += async (s, e) => await UploadFile();

            btnDownload = new ModernButton { Text = "Download", Style = ModernButton.ButtonStyle.Secondary, Width = 95, Location = new Point(180, 8) };
            btnDownload.Click += async (s, e) => await DownloadFile();

            btnDelete = new ModernButton { Text = "Delete", Style = ModernButton.ButtonStyle.Danger, Width = 80, Location = new Point(280, 8) };
            btnDelete.Click += async (s, e) => await DeleteFile();

            btnCleanup = new ModernButton { Text = "Cleanup", Style = ModernButton.ButtonStyle.Secondary, Width = 90, Location = new Point(370, 8) };
            // Opens the cleanup dialog modally with the same client; the list is reloaded only
            // when the dialog closes with OK.
            btnCleanup.Click += async (s, e) =>
            {
                using (var cleanupForm = new Forms.CleanRepositoryForm(_client))
                {
                    if (cleanupForm.ShowDialog() == DialogResult.OK)
                    {
                        await LoadFiles(); // Refresh
                    }
                }
            };

            spinner = new LoadingSpinner { Size = new Size(24, 24), Location = new Point(470, 14), Visible = false };

            toolbar.Controls.AddRange(new Control[] { btnRefresh, btnUpload, btnDownload, btnDelete, btnCleanup, spinner });
            Controls.Add(toolbar);

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(ThemeManager.SpacingMD)
            };

            // SplitterDistance sets the starting width of the folder pane on the left.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 200,
                SplitterWidth = 6,
                BackColor = ThemeManager.BackgroundColor
            };
            split.Panel1.BackColor = Color.White;
            split.Panel2.BackColor = Color.White;

            // Tree Panel with modern styling
            var treePanel = new ModernPanel 
            { 
                Dock = DockStyle.Fill, 
                CornerRadius = 8, 
                ShowShadow = false,
                Padding = new Padding(0)
            };
            
            var treeHeader = new Label 
            { 
                Text = "Folders", 
                Font = ThemeManager.HeadingSmall,
                ForeColor = ThemeManager.TextPrimary,
                Dock = DockStyle.Top, 
                Height = 36,
                Padding = new Padding(ThemeManager.SpacingSM, ThemeManager.SpacingSM, 0, 0),
                BackColor = ThemeManager.BackgroundColor
            };
            
            treeFolders = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.TextPrimary,
                BackColor = Color.White,
                ShowLines = false,
                ItemHeight = 28,
                Indent = 20
            };
            // The root node's FullPath is the plain text "Root", which is the same literal
            // LoadFiles passes to FilterFilesByFolder. Child nodes get paths such as "Root\inbox"
            // through the default backslash PathSeparator, and the filter splits on that
            // separator.
            treeFolders.Nodes.Add("root", "Root");
            treeFolders.AfterSelect += (s, e) => FilterFilesByFolder(e.Node.FullPath);
            
            // The fill-docked tree is added before its top-docked header. The control added last
            // is docked first, so the header takes the top strip and the tree fills what remains.
            treePanel.Controls.Add(treeFolders);
            treePanel.Controls.Add(treeHeader);
            split.Panel1.Controls.Add(treePanel);

            // List Panel with modern styling
            var listPanel = new ModernPanel 
            { 
                Dock = DockStyle.Fill, 
                CornerRadius = 8, 
                ShowShadow = false,
                Padding = new Padding(0)
            };
            
            var listHeader = new Label 
            { 
                Text = "Files", 
                Font = ThemeManager.HeadingSmall,
                ForeColor = ThemeManager.TextPrimary,
                Dock = DockStyle.Top, 
                Height = 36,
                Padding = new Padding(ThemeManager.SpacingSM, ThemeManager.SpacingSM, 0, 0),
                BackColor = ThemeManager.BackgroundColor
            };
            
            listFiles = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BorderStyle = BorderStyle.None,
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.TextPrimary,
                BackColor = Color.White
            };
            
            // Add columns
            listFiles.Columns.Add("Name", 350);
            // Column order is significant: index 0 is the name, 1 the size text, and 2 the
            // modified date, which the comparer treats as a date.
            listFiles.Columns.Add("Size", 80);
            listFiles.Columns.Add("Modified", 120);
            ThemeManager.StyleListView(listFiles);
            
            _lvwColumnSorter = new ListViewItemComparer();
            listFiles.ListViewItemSorter = _lvwColumnSorter;
            listFiles.ColumnClick += ListFiles_ColumnClick;
            
            listPanel.Controls.Add(listFiles);
            listPanel.Controls.Add(listHeader);
            split.Panel2.Controls.Add(listPanel);
            
            contentPanel.Controls.Add(split);
            Controls.Add(contentPanel);

            lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                Text = "Ready",
                Font = ThemeManager.BodySmall,
                ForeColor = ThemeManager.TextSecondary,
                BackColor = Color.White,
                Padding = new Padding(ThemeManager.SpacingMD, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            lblStatus.Paint += (s, e) => {
                using (var pen = new Pen(ThemeManager.BorderColor))
                    e.Graphics.DrawLine(pen, 0, 0, lblStatus.Width, 0);
            };
            Controls.Add(lblStatus);

            // Bringing the fill panel to the front makes it dock last, so it takes only the space
            // left after the header, toolbar and status label have claimed their edges.
            contentPanel.BringToFront();
        }
        
        /// <summary>
        /// A click on the column already sorted flips the direction, and a click on another column
        /// sorts it ascending. For example, two clicks on Modified give ascending and then
        /// descending. Sort() then re-runs the comparer over the current rows.
        /// </summary>
        private void ListFiles_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == _lvwColumnSorter.SortColumn)
            {
                _lvwColumnSorter.Order = _lvwColumnSorter.Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                _lvwColumnSorter.SortColumn = e.Column;
                _lvwColumnSorter.Order = SortOrder.Ascending;
            }
            
            listFiles.Sort();
        }

        // Thread-safe helper
        private void SafeUpdate(Action action)
        {
            // Runs the action on the UI thread either way. Invoke is synchronous, so the caller
            // waits until the UI change has been applied.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        /// <summary>
        /// Only the Refresh button is disabled while loading, so other buttons stay usable during a
        /// reload. The finally block re-enables Refresh and stops the spinner whether parsing
        /// succeeds or throws.
        /// </summary>
        public async System.Threading.Tasks.Task LoadFiles()
        {
            try
            {
                SafeUpdate(() =>
                {
                    lblStatus.Text = "Loading files...";
                    btnRefresh.Enabled = false;
                    spinner.IsSpinning = true;
                });

                string response = await _client.ListFilesAsync();
                // The response must be a JSON object; a parse failure or a non-object body is
                // caught below and reported as a load error.
                JToken items = JObject.Parse(response)["items"];

                _allItems.Clear();

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // Entries without a non-empty "type" are skipped. Any non-empty type value
                        // is kept, whatever it says.
                        var type = item["type"]?.ToString();
                        if (!string.IsNullOrEmpty(type))
                        {
                            // Parse size
                            long size = -1;
                            // -1 marks an unknown size, which FormatBytes renders as a dash.
                            if (long.TryParse(item["size"]?.ToString(), out long s)) size = s;

                            // Parse date - EPM uses Unix timestamp in milliseconds
                            DateTime? modified = null;
                            string dateStr = item["lastmodifiedtime"]?.ToString();
                            if (!string.IsNullOrEmpty(dateStr))
                            {
                                // Try as Unix timestamp (milliseconds)
                                if (long.TryParse(dateStr, out long ts))
                                {
                                    try
                                    {
                                        // EPM API returns milliseconds; ten digits or fewer are seconds
                                        modified = (ts < 10000000000L ? DateTimeOffset.FromUnixTimeSeconds(ts) : DateTimeOffset.FromUnixTimeMilliseconds(ts)).LocalDateTime;
                                    }
                                    catch (ArgumentOutOfRangeException)
                                    {
                                        // Try as seconds if milliseconds conversion fails
                                        try 
                                        { 
                                            // Second attempt as seconds. If this also fails, the
                                            // empty catch leaves modified null, so the row shows
                                            // "Unknown".
                                            modified = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime; 
                                        } 
                                        catch { }
                                    }
                                }
                                else
                                {
                                    // Try as ISO date string
                                    if (DateTime.TryParse(dateStr, out DateTime dt))
                                        modified = dt;
                                }
                            }

                            _allItems.Add(new EpmFileItem
                            {
                                Name = item["name"]?.ToString(),
                                SizeDisplay = FormatBytes(size),
                                SizeBytes = size,
                                ModifiedDate = modified
                            });
                        }
                    }
                }

                // The tree and list are rebuilt only after the whole response has been parsed. The
                // status count covers every cached item in all folders, not just the root rows
                // shown.
                SafeUpdate(() =>
                {
                    BuildFolderTree();
                    // Show root files by default
                    FilterFilesByFolder("Root"); 
                    lblStatus.Text = $"{_allItems.Count} files found";
                });
            }
            catch (Exception ex)
            {
                SafeUpdate(() =>
                {
                    DarkMessageBoxForm.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Error loading files";
                });
            }
            finally
            {
                SafeUpdate(() =>
                {
                    btnRefresh.Enabled = true;
                    spinner.IsSpinning = false;
                });
            }
        }

        /// <summary>
        /// Divides by 1024 until the quotient drops to zero, counting the steps to pick the suffix.
        /// For example, 1536 gives 1.5 after one division, with a remaining quotient of 1 and then
        /// 0, so the result is "1.5 KB". Values below 1024, such as 1023, stay "1023 B". The format
        /// keeps at most two decimals.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes < 0) return "—";
            string[] Suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double dblSByte = bytes;
            if (bytes >= 1024)
            {
                i = 0;
                while (bytes / 1024 > 0)
                {
                    dblSByte = bytes / 1024.0;
                    i++;
                    bytes /= 1024;
                }
            }
            return String.Format("{0:0.##} {1}", dblSByte, Suffix[i]);
        }

        /// <summary>
        /// Builds only one tree level from the text before the first slash, so "inbox/a/b.csv" adds
        /// just "inbox". The HashSet keeps a folder from being added twice when several files share
        /// it. Clearing the root's children first discards folders from the previous load.
        /// </summary>
        private void BuildFolderTree()
        {
            treeFolders.Nodes[0].Nodes.Clear();
            var folders = new HashSet<string>();

            foreach (var item in _allItems)
            {
                if (item.Name.Contains("/"))
                {
                    var folderName = item.Name.Split('/')[0];
                    if (!folders.Contains(folderName))
                    {
                        folders.Add(folderName);
                        treeFolders.Nodes[0].Nodes.Add(folderName, folderName);
                    }
                }
            }
            treeFolders.Nodes[0].Expand();
        }

        /// <summary>
        /// "Root" selects the files whose names contain no slash. Any other path is reduced to its
        /// last backslash segment, such as "Root\inbox" to "inbox", and the list then shows names
        /// starting with "inbox/".
        /// </summary>
        private void FilterFilesByFolder(string fullPath)
        {
            listFiles.Items.Clear();

            string folderName = "";
            if (fullPath == "Root")
            {
                folderName = "ROOT";
            }
            else
            {
                var parts = fullPath.Split('\\');
                // A single-segment path other than "Root" leaves folderName empty, so only names
                // beginning with a slash would match.
                if (parts.Length > 1)
                {
                    folderName = parts[parts.Length - 1].Trim();
                }
            }

            foreach (var item in _allItems)
            {
                bool shouldShow = false;
                if (folderName == "ROOT")
                {
                    if (!item.Name.Contains("/")) shouldShow = true;
                }
                else
                {
                    if (item.Name.StartsWith(folderName + "/")) shouldShow = true;
                }

                if (shouldShow)
                {
                    string displayName = item.Name;
                    if (folderName != "ROOT")
                    {
                        // Strips the folder prefix for display only, so "inbox/data.csv" is shown
                        // as "data.csv".
                        displayName = item.Name.Replace(folderName + "/", "");
                    }

                    var lvi = new ListViewItem(displayName);
                    lvi.SubItems.Add(item.SizeDisplay);
                    lvi.SubItems.Add(item.ModifiedDate?.ToString("g") ?? "Unknown");
                    // The full remote name is kept here because download and delete must send it
                    // to the service, not the shortened display text.
                    lvi.Tag = item.Name;
                    listFiles.Items.Add(lvi);
                }
            }
        }

        /// <summary>
        /// Cancelling the file dialog or the folder dialog returns before any status or button
        /// change. The remote name is the chosen folder plus "/" plus the local file name, and
        /// "(root)" uploads the bare name.
        /// </summary>
        private async System.Threading.Tasks.Task UploadFile()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Select file to upload";
                ofd.Filter = "All Files (*.*)|*.*|CSV Files (*.csv)|*.csv|ZIP Files (*.zip)|*.zip|Text Files (*.txt)|*.txt";

                if (ofd.ShowDialog() != DialogResult.OK) return;

                // Ask for target folder
                string targetFolder = "inbox"; // Default
                using (var folderForm = new Form())
                {
                    folderForm.Text = "Select Target Folder";
                    folderForm.Size = new Size(350, 150);
                    folderForm.StartPosition = FormStartPosition.CenterParent;
                    folderForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    folderForm.MaximizeBox = false;
                    folderForm.MinimizeBox = false;
                    folderForm.BackColor = ThemeManager.BackgroundColor;

                    var lblFolder = new Label 
                    { 
                        Text = "Upload to folder:", 
                        Top = 25, 
                        Left = 20, 
                        Width = 100,
                        Font = ThemeManager.BodyRegular
                    };
                    
                    var cmbFolder = new ComboBox 
                    { 
                        Top = 22, 
                        Left = 130, 
                        Width = 180, 
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Font = ThemeManager.BodyRegular
                    };
                    // The fixed choices mean uploads can go only to the root, inbox or outbox,
                    // even if the tree shows other folders.
                    cmbFolder.Items.AddRange(new object[] { "inbox", "outbox", "(root)" });
                    cmbFolder.SelectedIndex = 0;

                    var btnOK = new ModernButton 
                    { 
                        Text = "Upload", 
                        Top = 70, 
                        Left = 130, 
                        Width = 85,
                        Style = ModernButton.ButtonStyle.Primary
                    };
                    // Setting DialogResult on a form shown with ShowDialog closes it and becomes
                    // the ShowDialog return value.
                    btnOK.Click += (s, e) => { folderForm.DialogResult = DialogResult.OK; };

                    var btnCancel = new ModernButton 
                    { 
                        Text = "Cancel", 
                        Top = 70, 
                        Left = 220, 
                        Width = 85,
                        Style = ModernButton.ButtonStyle.Ghost
                    };
                    btnCancel.Click += (s, e) => { folderForm.DialogResult = DialogResult.Cancel; };

                    folderForm.Controls.AddRange(new Control[] { lblFolder, cmbFolder, btnOK, btnCancel });

                    if (folderForm.ShowDialog() != DialogResult.OK) return;

                    // SelectedItem cannot be null here because the list is drop-down-only and
                    // index 0 was preselected.
                    targetFolder = cmbFolder.SelectedItem.ToString();
                    if (targetFolder == "(root)") targetFolder = "";
                }

                try
                {
                    SafeUpdate(() =>
                    {
                        lblStatus.Text = "Uploading...";
                        btnUpload.Enabled = false;
                        spinner.IsSpinning = true;
                    });

                    string fileName = Path.GetFileName(ofd.FileName);
                    // For example, "C:\data\plan.csv" sent to "inbox" becomes "inbox/plan.csv".
                    string remoteName = string.IsNullOrEmpty(targetFolder) ? fileName : targetFolder + "/" + fileName;
                    // The whole file is read into memory before the upload call.
                    byte[] content = File.ReadAllBytes(ofd.FileName);

                    await _client.UploadFileAsync(remoteName, content);

                    SafeUpdate(() => lblStatus.Text = "Upload complete");
                    // The reload overwrites "Upload complete" with the file count once it
                    // finishes.
                    await LoadFiles();
                }
                catch (Exception ex)
                {
                    SafeUpdate(() =>
                    {
                        DarkMessageBoxForm.Show("Upload failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        lblStatus.Text = "Upload failed";
                    });
                }
                finally
                {
                    SafeUpdate(() =>
                    {
                        btnUpload.Enabled = true;
                        spinner.IsSpinning = false;
                    });
                }
            }
        }

        /// <summary>
        /// Only the first selected row is downloaded. Its full remote name comes from the Tag, and
        /// the text after the last slash becomes the suggested local file name.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadFile()
        {
            if (listFiles.SelectedItems.Count == 0)
            {
                DarkMessageBoxForm.Show("Please select a file to download.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var selectedItem = listFiles.SelectedItems[0];
            var filePath = selectedItem.Tag?.ToString();
            
            if (string.IsNullOrEmpty(filePath))
            {
                DarkMessageBoxForm.Show("Invalid file selection.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string fileName = filePath.Contains("/") ? filePath.Substring(filePath.LastIndexOf('/') + 1) : filePath;

            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Save file as";
                sfd.FileName = fileName;
                sfd.Filter = "All Files (*.*)|*.*";

                if (sfd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    SafeUpdate(() =>
                    {
                        lblStatus.Text = "Downloading...";
                        btnDownload.Enabled = false;
                        spinner.IsSpinning = true;
                    });

                    byte[] content = await _client.DownloadFileAsync(filePath);
                    // The whole response is held in memory and written in one call, replacing any
                    // existing file at the chosen path.
                    File.WriteAllBytes(sfd.FileName, content);

                    SafeUpdate(() => lblStatus.Text = "Download complete");
                }
                catch (Exception ex)
                {
                    SafeUpdate(() =>
                    {
                        DarkMessageBoxForm.Show("Download failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        lblStatus.Text = "Download failed";
                    });
                }
                finally
                {
                    SafeUpdate(() =>
                    {
                        btnDownload.Enabled = true;
                        spinner.IsSpinning = false;
                    });
                }
            }
        }

        /// <summary>
        /// Accepts a multi-row selection and asks once for confirmation, naming the file when there
        /// is one and giving a count otherwise. Deletions run one at a time in selection order.
        /// </summary>
        private async System.Threading.Tasks.Task DeleteFile()
        {
            if (listFiles.SelectedItems.Count == 0)
            {
                DarkMessageBoxForm.Show("Please select at least one file to delete.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var selectedFiles = listFiles.SelectedItems.Cast<ListViewItem>()
                .Select(i => i.Tag?.ToString())
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            // Returns silently when none of the selected rows carries a remote name.
            if (selectedFiles.Count == 0) return;

            var result = DarkMessageBoxForm.Show(
                selectedFiles.Count == 1 
                    ? $"Are you sure you want to delete:\n\n{selectedFiles[0]}\n\nThis action cannot be undone."
                    : $"Are you sure you want to delete {selectedFiles.Count} files?\n\nThis action cannot be undone.",
                "Confirm Delete",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes) return;

            try
            {
                SafeUpdate(() =>
                {
                    lblStatus.Text = $"Deleting {selectedFiles.Count} files...";
                    btnDelete.Enabled = false;
                    spinner.IsSpinning = true;
                });

                // If one delete throws, the remaining files are not attempted, files already
                // deleted stay deleted, and the list is not reloaded because LoadFiles is skipped.
                foreach (var file in selectedFiles)
                {
                    await _client.DeleteFileAsync(file);
                }

                SafeUpdate(() => lblStatus.Text = $"{selectedFiles.Count} file(s) deleted");
                await LoadFiles();
            }
            catch (Exception ex)
            {
                SafeUpdate(() =>
                {
                    DarkMessageBoxForm.Show("Delete failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Delete failed";
                });
            }
            finally
            {
                SafeUpdate(() =>
                {
                    btnDelete.Enabled = true;
                    spinner.IsSpinning = false;
                });
            }
        }

        /// <summary>
        /// Disposes the designer container. The child controls built in SetupModernUI are disposed
        /// through the base class with the Controls collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates only the designer container and scaling mode; the visible layout is built in
        /// SetupModernUI, which the constructor calls right after this.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
        }
        
        /// <summary>
        /// Compares rows by the displayed text of the current sort column. The Size column is
        /// compared as text, not by SizeBytes, so "1.5 KB" sorts before "900 B" because "1"
        /// precedes "9".
        /// </summary>
        public class ListViewItemComparer : IComparer
        {
            public int SortColumn { get; set; }
            public SortOrder Order { get; set; } = SortOrder.Ascending;

            public int Compare(object x, object y)
            {
                ListViewItem itemX = (ListViewItem)x;
                ListViewItem itemY = (ListViewItem)y;

                string strX = itemX.SubItems[SortColumn].Text;
                string strY = itemY.SubItems[SortColumn].Text;

                // Date sorting (Column 2: Modified)
                if (SortColumn == 2)
                {
                    DateTime dtX, dtY;
                    // The "g" text written by FilterFilesByFolder is parsed back with the same
                    // current culture. "Unknown" fails to parse and sorts before every date in
                    // ascending order and after them in descending order.
                    bool parsedX = DateTime.TryParse(strX, out dtX);
                    bool parsedY = DateTime.TryParse(strY, out dtY);
                    
                    int result;
                    if (parsedX && parsedY)
                        result = DateTime.Compare(dtX, dtY);
                    else if (parsedX)
                        result = 1; // Y is unknown
                    else if (parsedY)
                        result = -1; // X is unknown
                    else
                        result = 0; // Both unknown - equal
                    
                    return Order != SortOrder.Descending ? result : -result;
                }
                
                // String.Compare without options is culture-sensitive and case-sensitive, and the
                // sign is reversed for descending order.
                int standardResult = String.Compare(strX, strY);
                return Order != SortOrder.Descending ? standardResult : -standardResult;
            }
        }
    }
}
