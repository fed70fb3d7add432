/*
 * Lets a user browse, upload, download and delete files held through an EpmClient, in a
 * dark-themed window with a folder tree and a sortable file list. LoadFiles fetches the listing as
 * JSON, turns each entry into an EpmFileItem in _allItems, then rebuilds the folder tree and the
 * list. Later folder changes and searches filter that cached list without calling the client
 * again. The tree is one level deep under Root: inbox, outbox and the first path segment of any
 * name containing a slash. Upload and delete call LoadFiles after they succeed, and the cleanup
 * dialog does so when it returns OK. UI changes made from async work go through SafeUpdate, which
 * drops them once the form is disposed or before it has a handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Builds its whole UI in code through SetupModernUI on the CaptainForm base, placing controls
    /// in the base's ContentPanel and through AddBodyControl.
    /// </summary>
    public class FileRepositoryForm : Captain_EPM_Addin.UI.Controls.CaptainForm
    {
        private TreeView treeFolders;
        private ListView listFiles;
        private ModernButton btnRefresh;
        private ModernButton btnUpload;
        private ModernButton btnDownload;
        private ModernButton btnDelete;
        private ModernButton btnCleanup;
        /// <summary>
        /// Full-size overlay shown while a load, upload, download or delete runs; each of those
        /// operations hides it again in its finally block.
        /// </summary>
        private WaveProgressOverlay _progressOverlay;
        private EpmClient _client;
        private TextBox txtSearch;
        /// <summary>
        /// Small bar inside the status label, made visible only during multi-file ZIP downloads,
        /// where it counts files.
        /// </summary>
        private ModernProgressBar _progressBar;
        private Label lblStatus;

        /// <summary>
        /// One entry from the repository listing. Name is the full remote name, where a slash
        /// separates a folder prefix. SizeBytes is -1 when the listing gave no parsable size.
        /// ModifiedDate is null when no date format matched, and RawDateStr then holds the fallback
        /// text to display.
        /// </summary>
        private class EpmFileItem
        {
            public string Name { get; set; }
            public string SizeDisplay { get; set; }
            public long SizeBytes { get; set; }
            public DateTime? ModifiedDate { get; set; }
            public string RawDateStr { get; set; }
        }

        /// <summary>
        /// Unfiltered cache of the last listing. FilterFilesByFolder rebuilds the ListView from it,
        /// so searching and switching folders make no network calls.
        /// </summary>
        private List<EpmFileItem> _allItems = new List<EpmFileItem>();

        public FileRepositoryForm(EpmClient client)
        {
            _client = client;
            InitializeComponent();
            ThemeManager.ApplyDarkTheme(this);
            SetupModernUI();

            // The first listing is fetched on Load rather than in the constructor, so the window
            // handle exists by then and SafeUpdate does not drop the status updates.
            this.Load += async (s, e) => await LoadFiles();
        }

        private void InitializeComponent()
        {
            this.Text = "File Repository";
            this.Size = new Size(1100, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = true;
            this.MaximizeBox = true;
        }

        private void SetupModernUI()
        {
            // Container for Toolbar + Content
            ContentPanel.Padding = new Padding(0);
            ContentPanel.BackColor = ThemeManager.Dark.Background;

            // Elevated Toolbar
            var toolbar = new Panel
            {
                Height = 56,
                Dock = DockStyle.Top,
                BackColor = ThemeManager.Dark.Surface,
                Padding = new Padding(10)
            };
            // Draws a one-pixel border along the bottom edge; Height - 1 is the last pixel row
            // inside the panel.
            toolbar.Paint += (s, e) =>
            {
                using (var p = new Pen(ThemeManager.Dark.Border, 1))
                {
                    e.Graphics.DrawLine(p, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
                }
            };

            // Search Pill/TextBox
            var lblSearch = new Label
            {
                Text = "🔍",
                Font = new Font("Segoe UI", 10),
                ForeColor = ThemeManager.Dark.TextSecondary,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(530, 18)
            };
            this.txtSearch = new TextBox
            {
                Width = 200,
                Location = new Point(560, 16),
                BackColor = ThemeManager.Dark.SurfaceLight,
                ForeColor = ThemeManager.Dark.TextPrimary,
                Font = new Font("Segoe UI", 9.5f),
                BorderStyle = BorderStyle.FixedSingle
            };
            // Reruns the filter on each keystroke. A selected folder node takes precedence inside
            // FilterFilesByFolder, so typing keeps the current folder view.
            this.txtSearch.TextChanged += (s, e) => FilterFilesByFolder("Root"); // Pass fake path to trigger recompute

            btnRefresh = new ModernButton { Text = "Refresh", Style = ModernButton.ButtonStyle.DarkGhost, Width = 90, Height = 34, Location = new Point(10, 11) };
            btnRefresh.Click += async (s, e) => await LoadFiles();

            btnUpload = new ModernButton { Text = "Upload", Style = ModernButton.ButtonStyle.DarkPrimary, Width = 90, Height = 34, Location = new Point(110, 11) };
            btnUpload.Click += async (s, e) => await UploadFile();

            btnDownload = new ModernButton { Text = "Download", Style = ModernButton.ButtonStyle.DarkPrimary, Width = 100, Height = 34, Location = new Point(210, 11) };
            btnDownload.Click += async (s, e) => await DownloadFile();

            btnDelete = new ModernButton { Text = "Delete", Style = ModernButton.ButtonStyle.Danger, Width = 90, Height = 34, Location = new Point(320, 11) };
            btnDelete.Click += async (s, e) => await DeleteFile();

            btnCleanup = new ModernButton { Text = "Cleanup", Style = ModernButton.ButtonStyle.DarkGhost, Width = 90, Height = 34, Location = new Point(420, 11) };
            // Opens CleanRepositoryForm modally and reloads only when it returns OK; any other
            // result leaves the cached list as it was.
            btnCleanup.Click += async (s, e) =>
            {
                using (var cleanupForm = new CleanRepositoryForm(_client))
                {
                    if (cleanupForm.ShowDialog() == DialogResult.OK)
                    {
                        await LoadFiles();
                    }
                }
            };

            _progressOverlay = new WaveProgressOverlay { Visible = false, Dock = DockStyle.Fill };

            toolbar.Controls.AddRange(new Control[] { btnRefresh, btnUpload, btnDownload, btnDelete, btnCleanup, lblSearch, this.txtSearch });
            AddBodyControl(toolbar);

            // Modern Status Bar
            lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                Text = "Ready",
                Font = new Font("Segoe UI", 9F),
                ForeColor = ThemeManager.Dark.TextMuted,
                BackColor = ThemeManager.Dark.SurfaceLight,
                Padding = new Padding(10, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            lblStatus.Paint += (s, e) =>
            {
                // Top border line of the status bar, matching the toolbar's bottom border.
                using (var p = new Pen(ThemeManager.Dark.Border, 1)) e.Graphics.DrawLine(p, 0, 0, lblStatus.Width, 0);
            };

            _progressBar = new ModernProgressBar
            {
                Size = new Size(200, 8),
                Visible = false,
                ProgressColor = ThemeManager.Dark.Accent,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            lblStatus.Controls.Add(_progressBar);
            // Keeps the bar right-aligned with a 10-pixel margin and vertically centred. For a
            // 1000 by 30 label and the 200 by 8 bar: x = 1000 - 200 - 10 = 790, y = (30 - 8) / 2 =
            // 11.
            lblStatus.Resize += (s, e) =>
            {
                _progressBar.Location = new Point(lblStatus.Width - _progressBar.Width - 10, (lblStatus.Height - _progressBar.Height) / 2);
            };

            AddBodyControl(lblStatus);

            // Main Split View
            var contentWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = ThemeManager.Dark.Background };
            // Panel1 is fixed at 250 pixels, so only the file list grows when the window is
            // resized.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 250,
                SplitterWidth = 6,
                FixedPanel = FixedPanel.Panel1,
                BackColor = ThemeManager.Dark.Background
            };
            split.Panel1.BackColor = ThemeManager.Dark.Background;
            split.Panel2.BackColor = ThemeManager.Dark.Background;

            // Card 1: TreeView Folders
            var treeCard = CreateCardPanel("Folders");
            var imgList = new ImageList();
            imgList.ColorDepth = ColorDepth.Depth32Bit;
            imgList.ImageSize = new Size(16, 16);
            // The single image keyed "folder" serves every node, selected or not, through ImageKey
            // and SelectedImageKey.
            imgList.Images.Add("folder", GenerateFolderIcon());

            this.treeFolders = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f),
                ShowLines = false,
                ShowPlusMinus = false,
                ShowRootLines = false,
                ItemHeight = 28,
                Indent = 20,
                ImageList = imgList,
                ImageKey = "folder",
                SelectedImageKey = "folder"
            };
            ThemeManager.StyleDarkTreeView(this.treeFolders);

            // The only top-level node, keyed "root". BuildFolderTree replaces only its children,
            // and FilterFilesByFolder compares against Nodes[0] to recognise the Root view.
            treeFolders.Nodes.Add("root", "Root");
            // Selecting any node refilters; for a non-root node the folder is taken from
            // SelectedNode.Name, not from the FullPath passed here.
            treeFolders.AfterSelect += (s, e) => FilterFilesByFolder(e.Node.FullPath);
            treeCard.Controls.Add(treeFolders);

            LinkHeader(treeCard, "Folders");
            split.Panel1.Controls.Add(treeCard);

            // Card 2: ListView Files
            var listCard = CreateCardPanel("Files");
            this.listFiles = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f)
            };
            // Column order fixes the sub-item indexes the comparer relies on: 0 Name, 1 Size, 2
            // Modified.
            listFiles.Columns.Add("Name", 500);
            listFiles.Columns.Add("Size", 80);
            listFiles.Columns.Add("Modified", 300);

            // Gives the Name column the width that Size and Modified leave, less 25 pixels. With a
            // client width of 900: 900 - 80 - 300 - 25 = 495. Results of 100 or less are ignored,
            // so a narrow list keeps the previous Name width.
            listFiles.Resize += (s, e) =>
            {
                if (listFiles.Columns.Count > 2)
                {
                    int remaining = listFiles.ClientSize.Width - listFiles.Columns[1].Width - listFiles.Columns[2].Width - 25;
                    if (remaining > 100)
                    {
                        listFiles.Columns[0].Width = remaining;
                    }
                }
            };

            ThemeManager.StyleDarkListView(this.listFiles);
            
            // Sorting goes only through this comparer; ListFiles_ColumnClick changes its column
            // and order and then calls Sort.
            _lvwColumnSorter = new ListViewItemComparer();
            listFiles.ListViewItemSorter = _lvwColumnSorter;
            listFiles.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListFiles_ColumnClick);

            listCard.Controls.Add(listFiles);

            LinkHeader(listCard, "Files");
            split.Panel2.Controls.Add(listCard);
            contentWrap.Controls.Add(split);

            AddBodyControl(_progressOverlay);
            _progressOverlay.BringToFront();
            
            // Each BringToFront moves a control to the top of the z-order, so after these calls
            // the toolbar is topmost with contentWrap directly beneath it.
            AddBodyControl(contentWrap);
            contentWrap.BringToFront();
            toolbar.BringToFront();
        }

        /// <summary>
        /// Returns a filled surface panel to host a tree or list; the 1-pixel padding leaves a thin
        /// surface-coloured frame around the child. The header label is added afterwards by
        /// LinkHeader.
        /// </summary>
        private Panel CreateCardPanel(string title)
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.Dark.Surface,
                Padding = new Padding(1)
            };
        }

        /// <summary>
        /// Draws a 16 by 16 folder outline with a raised tab at the top left and fills it with the
        /// theme accent colour; antialiasing smooths the slanted tab edge.
        /// </summary>
        private Bitmap GenerateFolderIcon()
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddPolygon(new Point[] {
                    new Point(1, 13), new Point(1, 3), new Point(6, 3),
                    new Point(8, 5), new Point(14, 5), new Point(14, 13)
                });
                using (var br = new SolidBrush(ThemeManager.Dark.Accent))
                {
                    g.FillPath(br, path);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Adds a bold title bar to a card from CreateCardPanel. The card must already contain its
        /// Fill child, at index 0.
        /// </summary>
        private void LinkHeader(Panel card, string title)
        {
            var lbl = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = ThemeManager.Dark.TextPrimary,
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(10, 10, 0, 0),
                BackColor = ThemeManager.Dark.Surface
            };
            // Swap controls so header is filling first and child is docked fill correctly
            card.Controls.SetChildIndex(card.Controls[0], 1);
            // After this Add the label has the highest child index. WinForms docks controls from
            // the highest index down, so the Top label takes its 40 pixels first and the Fill
            // child gets the remaining space.
            card.Controls.Add(lbl);
        }

        /// <summary>
        /// Assigned to listFiles.ListViewItemSorter; its SortColumn and Order persist between
        /// clicks, which lets a repeated click reverse the direction.
        /// </summary>
        private ListViewItemComparer _lvwColumnSorter;

        /// <summary>
        /// Clicking the sorted column again flips the direction; clicking another column sorts it
        /// ascending. SortColumn starts at 0 with Ascending, so the first click on Name gives
        /// descending.
        /// </summary>
        private void ListFiles_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            // Determine whether the column is the same as the last column clicked.
            if (e.Column == _lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (_lvwColumnSorter.Order == System.Windows.Forms.SortOrder.Ascending)
                {
                    _lvwColumnSorter.Order = System.Windows.Forms.SortOrder.Descending;
                }
                else
                {
                    _lvwColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                _lvwColumnSorter.SortColumn = e.Column;
                _lvwColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            this.listFiles.Sort();
        }

        /// <summary>
        /// Compares two rows by the text of one column. Size and Modified get their own parsing,
        /// and the result is negated for descending order.
        /// </summary>
        public class ListViewItemComparer : System.Collections.IComparer
        {
            public int SortColumn { get; set; }
            public System.Windows.Forms.SortOrder Order { get; set; } = System.Windows.Forms.SortOrder.Ascending;

            public int Compare(object x, object y)
            {
                System.Windows.Forms.ListViewItem itemX = (System.Windows.Forms.ListViewItem)x;
                System.Windows.Forms.ListViewItem itemY = (System.Windows.Forms.ListViewItem)y;

                // Every row gets exactly three cells in FilterFilesByFolder, so any clicked column
                // index has a matching sub-item.
                string textX = itemX.SubItems[SortColumn].Text;
                string textY = itemY.SubItems[SortColumn].Text;

                int compareResult;

                if (SortColumn == 1) // Column 1 is "Size" with string representation
                {
                    // Sizes are compared as bytes, not as text: "900 B" becomes 900 and "1.5 KB"
                    // becomes 1536, so 900 B sorts first, while a text compare would put it after
                    // "1.5 KB". Unknown sizes parse to -1 and sort lowest.
                    long sizeX = ParseSizeString(textX);
                    long sizeY = ParseSizeString(textY);
                    compareResult = sizeX.CompareTo(sizeY);
                }
                else if (SortColumn == 2) // Column 2 is "Modified" containing Date-like string
                {
                    DateTime dateX, dateY;
                    // Parsing uses the current culture, the same culture whose "g" format
                    // FilterFilesByFolder writes; fallback text such as raw JSON does not parse.
                    bool isDateX = DateTime.TryParse(textX, out dateX);
                    bool isDateY = DateTime.TryParse(textY, out dateY);

                    // A parsed date ranks above unparsable text, so in ascending order rows
                    // without a date come first; among themselves they compare equal and have no
                    // defined order.
                    if (isDateX && isDateY)
                    {
                        compareResult = DateTime.Compare(dateX, dateY);
                    }
                    else if (isDateX) compareResult = 1;
                    else if (isDateY) compareResult = -1;
                    else compareResult = 0; // Neither is a date: consider them equal.
                }
                else
                {
                    // Default: String comparison
                    compareResult = string.Compare(textX, textY);
                }

                // Negating at the end means every branch above only has to produce an ascending
                // result.
                return Order == System.Windows.Forms.SortOrder.Descending ? -compareResult : compareResult;
            }

            /// <summary>
            /// Reverses FormatBytes. It splits the leading digits, dots and commas from the unit
            /// text, so "1.5 KB" gives 1.5 and "KB", then 1.5 * 1024 = 1536. A comma is read as a
            /// decimal point, and a unit of B or no unit keeps multiplier 1. Blank, "—" or
            /// unparsable input returns -1, and the cast drops any fraction of a byte.
            /// </summary>
            private long ParseSizeString(string text)
            {
                if (string.IsNullOrWhiteSpace(text) || text == "—") return -1;
                
                var numericString = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray());
                var unitStr = new string(text.SkipWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray()).Trim().ToUpper();
                
                if (!double.TryParse(numericString.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double num))
                    return -1;
                
                long multiplier = 1;
                if (unitStr.StartsWith("K")) multiplier = 1024;
                else if (unitStr.StartsWith("M")) multiplier = 1024 * 1024;
                else if (unitStr.StartsWith("G")) multiplier = 1024L * 1024 * 1024;
                else if (unitStr.StartsWith("T")) multiplier = 1024L * 1024 * 1024 * 1024;
                
                return (long)(num * multiplier);
            }
        }

        /// <summary>
        /// Runs an action on the UI thread: directly when already there, otherwise through the
        /// blocking Invoke. When the form is disposed or has no handle yet, the action is dropped
        /// without error, so work that completes after closing changes nothing.
        /// </summary>
        private void SafeUpdate(Action action)
        {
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
        /// Fetches the listing, rebuilds _allItems and refreshes the tree and list. The overlay and
        /// a disabled Refresh button mark the request, and the finally block undoes both on every
        /// path, including the early return. Errors are shown in a message box and not rethrown, so
        /// callers that await this never see them.
        /// </summary>
        public async Task LoadFiles()
        {
            try
            {
                SafeUpdate(() => {
                    lblStatus.Text = "Loading files...";
                    btnRefresh.Enabled = false;
                    _progressOverlay.Visible = true;
                });

                var list = await _client.ListFilesAsync();
                // The response must be a JSON object whose entries are read from its "items"
                // member; a parse failure goes to the catch below.
                var json = JObject.Parse(list);
                var items = json["items"];

                // With no "items" member the method returns before _allItems is cleared, so the
                // tree and list keep showing the previous listing.
                if (items == null)
                {
                    SafeUpdate(() => lblStatus.Text = "No files found.");
                    return;
                }

                // Cleared only once a listing has arrived, so a failed request leaves the old
                // cache in place.
                _allItems.Clear();

                foreach (var item in items)
                {
                    var type = item["type"]?.ToString();
                    // Entries without a "type" value are skipped; any non-empty type is accepted.
                    if (string.IsNullOrEmpty(type)) continue;

                    // -1 marks an unknown size: FormatBytes shows it as "—" and the size comparer
                    // sorts it lowest.
                    long size = -1;
                    var sizeStr = item["size"]?.ToString();
                    if (!string.IsNullOrEmpty(sizeStr) && long.TryParse(sizeStr, out long s))
                    {
                        size = s;
                    }

                    DateTime? parsedDate = null;
                    var dateStr = item["lastmodifiedtime"]?.ToString();
                    if (!string.IsNullOrEmpty(dateStr))
                    {
                        // A numeric timestamp of ten digits or fewer is read as Unix seconds, a
                        // longer one as milliseconds. Seconds are tried again only if that
                        // conversion throws. If both fail, the date stays null.
                        if (long.TryParse(dateStr, out long timestamp))
                        {
                            // Either result is converted to the machine's local time before it is
                            // stored.
                            try { parsedDate = (timestamp < 10000000000L ? DateTimeOffset.FromUnixTimeSeconds(timestamp) : DateTimeOffset.FromUnixTimeMilliseconds(timestamp)).LocalDateTime; }
                            catch (ArgumentOutOfRangeException) {
                                try { parsedDate = DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime; } catch { }
                            }
                        }
                        else
                        {
                            // Zone markers are stripped before parsing, so a string in the form
                            // "ddd MMM dd HH:mm:ss UTC yyyy" fits the first exact pattern once "
                            // UTC" is removed. A time parsed this way is kept as written, with no
                            // conversion to local time.
                            string clean = dateStr.Replace(" UTC", "").Replace(" GMT", "").Replace("+00:00", "").Trim();
                            DateTime dtParsed;
                            if (DateTime.TryParse(clean, out dtParsed)) parsedDate = dtParsed;
                            else if (DateTime.TryParseExact(clean, new[] { "ddd MMM dd HH:mm:ss yyyy", "yyyy-MM-ddTHH:mm:ssZ" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dtParsed))
                                parsedDate = dtParsed;
                        }
                    }

                    // When no date was parsed, the Modified column shows the entry's whole JSON,
                    // cut to 100 characters plus "...", which keeps an unrecognised date format
                    // visible in the list.
                    string displayDate = dateStr;
                    if (!parsedDate.HasValue)
                    {
                        displayDate = item.ToString(Newtonsoft.Json.Formatting.None);
                        if (displayDate.Length > 100) displayDate = displayDate.Substring(0, 100) + "...";
                    }

                    // SizeDisplay is formatted once here, so later filtering never reformats
                    // sizes.
                    _allItems.Add(new EpmFileItem
                    {
                        Name = item["name"]?.ToString(),
                        SizeDisplay = FormatBytes(size),
                        SizeBytes = size,
                        ModifiedDate = parsedDate,
                        RawDateStr = displayDate
                    });
                }

                // The tree is rebuilt before the filter runs so the filter sees the fresh folder
                // nodes. The count covers every cached entry, not only those shown under Root.
                SafeUpdate(() => {
                    BuildFolderTree();
                    FilterFilesByFolder("Root");
                    lblStatus.Text = $"{_allItems.Count} files found";
                });
            }
            catch (Exception ex)
            {
                SafeUpdate(() => {
                    DarkMessageBoxForm.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Error loading files";
                });
            }
            finally
            {
                SafeUpdate(() => {
                    btnRefresh.Enabled = true;
                    _progressOverlay.Visible = false;
                });
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024, keeping the last quotient with its
        /// fraction. For 1536 the loop runs once, giving dblBytes = 1.5 and i = 1, so "1.5 KB";
        /// 1048576 loops twice and gives "1 MB". Values under 1024 skip the loop, e.g. "500 B", and
        /// negative input returns "—". At most two decimals are printed, using the current
        /// culture's separator.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes < 0) return "—";
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double dblBytes = bytes;
            if (bytes >= 1024)
            {
                for (i = 0; (bytes / 1024) > 0; bytes /= 1024, i++) dblBytes = bytes / 1024.0;
            }
            return string.Format("{0:0.##} {1}", dblBytes, suffix[i]);
        }

        /// <summary>
        /// Rebuilds the children of the Root node. Inbox and outbox are always present, then one
        /// node is added per distinct first segment of any name containing a slash. Matching
        /// ignores case, so "Inbox/a.csv" adds no node of its own. Only the first segment counts,
        /// so "inbox/sub/x.csv" still falls under inbox. Node keys hold the folder text that
        /// FilterFilesByFolder matches against.
        /// </summary>
        private void BuildFolderTree()
        {
            treeFolders.Nodes[0].Nodes.Clear();
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var defaultFolders = new Dictionary<string, string> { { "inbox", "Inbox" }, { "outbox", "Outbox" } };
            foreach (var kv in defaultFolders)
            {
                folders.Add(kv.Key);
                treeFolders.Nodes[0].Nodes.Add(kv.Key, kv.Value);
            }

            foreach (var item in _allItems)
            {
                if (item.Name.Contains("/"))
                {
                    var dir = item.Name.Split(new[] { '/' })[0];
                    if (!folders.Contains(dir))
                    {
                        folders.Add(dir);
                        treeFolders.Nodes[0].Nodes.Add(dir, dir);
                    }
                }
            }
            treeFolders.Nodes[0].Expand();
        }

        /// <summary>
        /// Rebuilds the ListView from _allItems for the current folder and search text. A selected
        /// non-root node decides the folder; otherwise the Root view applies, which lists only
        /// names with no slash. A folder view lists every name that starts with the folder key and
        /// a slash, ignoring case, nested paths included.
        /// </summary>
        private void FilterFilesByFolder(string fullPath)
        {
            listFiles.Items.Clear();
            
            string activeFolder = "ROOT";
            if (treeFolders.SelectedNode != null && treeFolders.SelectedNode != treeFolders.Nodes[0])
            {
                activeFolder = treeFolders.SelectedNode.Name;
            }
            else if (fullPath == "Root" || string.IsNullOrEmpty(fullPath))
            {
                activeFolder = "ROOT";
            }

            // Search ignores case: both the search text and each name are lowered with the
            // invariant culture.
            string search = txtSearch.Text.Trim().ToLowerInvariant();

            foreach (var file in _allItems)
            {
                bool inCurrentFolder = false;
                
                if (activeFolder == "ROOT")
                {
                    if (!file.Name.Contains("/")) inCurrentFolder = true;
                }
                else
                {
                    if (file.Name.StartsWith(activeFolder + "/", StringComparison.OrdinalIgnoreCase))
                        inCurrentFolder = true;
                }

                if (inCurrentFolder && !string.IsNullOrEmpty(search))
                {
                    // A * or ? turns the search into a wildcard pattern: Regex.Escape protects the
                    // other characters, then the escaped \* and \? become .* and . again. The
                    // pattern is not anchored and can match anywhere in the name, so "a?c" matches
                    // "xabcx". If the regex throws, a plain substring test decides instead.
                    if (search.Contains("*") || search.Contains("?"))
                    {
                        try {
                            string regexPattern = System.Text.RegularExpressions.Regex.Escape(search)
                                .Replace("\\*", ".*").
                                Replace("\\?", ".");
                            if (!System.Text.RegularExpressions.Regex.IsMatch(file.Name.ToLowerInvariant(), regexPattern))
                            {
                                inCurrentFolder = false;
                            }
                        } catch {
                             if (!file.Name.ToLowerInvariant().Contains(search)) inCurrentFolder = false;
                        }
                    }
                    else
                    {
                        if (!file.Name.ToLowerInvariant().Contains(search)) inCurrentFolder = false;
                    }
                }

                if (inCurrentFolder)
                {
                    // The Tag keeps the full remote name that DownloadFile and DeleteFile send to
                    // the client. Parsed dates use the current culture's "g" short date and time
                    // form; otherwise the fallback text is shown.
                    var lvi = new ListViewItem(file.Name);
                    lvi.SubItems.Add(file.SizeDisplay);
                    lvi.SubItems.Add(file.ModifiedDate?.ToString("g") ?? file.RawDateStr ?? "Unknown");
                    lvi.Tag = file.Name;
                    listFiles.Items.Add(lvi);
                }
            }
        }

        /// <summary>
        /// Asks for a local file, then for a target folder in a small modal dialog, then uploads
        /// the bytes as folder/filename and reloads the listing. Cancelling either dialog returns
        /// before anything is sent.
        /// </summary>
        private async Task UploadFile()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Select file to upload";
                ofd.Filter = "All Files (*.*)|*.*|CSV Files (*.csv)|*.csv|ZIP Files (*.zip)|*.zip|Text Files (*.txt)|*.txt";

                if (ofd.ShowDialog() != DialogResult.OK) return;

                string targetFolder = "inbox";
                using (var folderForm = new Form())
                {
                    folderForm.Text = "Select Target Folder";
                    folderForm.Size = new Size(350, 180);
                    folderForm.StartPosition = FormStartPosition.CenterParent;
                    folderForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    folderForm.MaximizeBox = false;
                    folderForm.MinimizeBox = false;
                    folderForm.BackColor = ThemeManager.Dark.Background;

                    var lbl = new Label { Text = "Upload to folder:", Top = 25, Left = 20, Width = 100, Font = new Font("Segoe UI", 9), ForeColor = ThemeManager.Dark.TextSecondary };
                    var cb = new ComboBox { Top = 22, Left = 130, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9), BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary };
                    cb.Items.AddRange(new object[] { "inbox", "outbox", "(root)" });
                    cb.SelectedIndex = 0;

                    var btnUploadModal = new ModernButton { Text = "Upload", Top = 80, Left = 130, Width = 85, Style = ModernButton.ButtonStyle.DarkPrimary };
                    // Setting DialogResult on a modally shown form closes it, and that value is
                    // what ShowDialog returns.
                    btnUploadModal.Click += (s, e) => { folderForm.DialogResult = DialogResult.OK; };

                    var btnCancelModal = new ModernButton { Text = "Cancel", Top = 80, Left = 220, Width = 85, Style = ModernButton.ButtonStyle.DarkGhost };
                    btnCancelModal.Click += (s, e) => { folderForm.DialogResult = DialogResult.Cancel; };

                    folderForm.Controls.AddRange(new Control[] { lbl, cb, btnUploadModal, btnCancelModal });

                    if (folderForm.ShowDialog() != DialogResult.OK) return;
                    targetFolder = cb.SelectedItem.ToString();
                    // "(root)" becomes an empty folder, so the file is stored without a prefix.
                    if (targetFolder == "(root)") targetFolder = "";
                }

                try
                {
                    SafeUpdate(() => {
                        lblStatus.Text = "Uploading...";
                        btnUpload.Enabled = false;
                        _progressOverlay.Visible = true;
                    });

                    string fileName = Path.GetFileName(ofd.FileName);
                    // A file report.csv sent to inbox becomes "inbox/report.csv", which
                    // BuildFolderTree and FilterFilesByFolder then place in the inbox folder.
                    string destPath = string.IsNullOrEmpty(targetFolder) ? fileName : $"{targetFolder}/{fileName}";

                    // The whole file is read into memory before it is sent.
                    byte[] content = File.ReadAllBytes(ofd.FileName);
                    await _client.UploadFileAsync(destPath, content);

                    SafeUpdate(() => lblStatus.Text = "Upload complete");
                    // The reload runs inside this try, but LoadFiles catches its own errors and
                    // hides the overlay itself.
                    await LoadFiles();
                }
                catch (Exception ex)
                {
                    SafeUpdate(() => {
                        DarkMessageBoxForm.Show($"Upload failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        lblStatus.Text = "Upload failed";
                    });
                }
                finally
                {
                    SafeUpdate(() => {
                        btnUpload.Enabled = true;
                        _progressOverlay.Visible = false;
                    });
                }
            }
        }

        /// <summary>
        /// Downloads the selected rows. A single row is saved to a path picked in a save dialog;
        /// several rows are written into one ZIP archive with one entry per file.
        /// </summary>
        private async Task DownloadFile()
        {
            if (listFiles.SelectedItems.Count == 0)
            {
                DarkMessageBoxForm.Show("Please select a file to download.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (listFiles.SelectedItems.Count == 1)
            {
                // Single File Download
                string remoteFileName = listFiles.SelectedItems[0].Tag?.ToString();
                if (string.IsNullOrEmpty(remoteFileName))
                {
                    DarkMessageBoxForm.Show("Invalid file selection.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The save dialog suggests the part after the last slash; for "inbox/a/b.csv" that
                // is "b.csv".
                string defaultName = remoteFileName.Contains("/") ? remoteFileName.Substring(remoteFileName.LastIndexOf('/') + 1) : remoteFileName;
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "Save file as";
                    sfd.FileName = defaultName;
                    sfd.Filter = "All Files (*.*)|*.*";

                    if (sfd.ShowDialog() != DialogResult.OK) return;

                    try
                    {
                        SafeUpdate(() => {
                            lblStatus.Text = "Downloading...";
                            btnDownload.Enabled = false;
                            _progressOverlay.Visible = true;
                        });
                        
                        byte[] content = await _client.DownloadFileAsync(remoteFileName);
                        // The download is held fully in memory, then written, replacing any
                        // existing file at the chosen path.
                        File.WriteAllBytes(sfd.FileName, content);

                        SafeUpdate(() => {
                            lblStatus.Text = "Download complete";
                            DarkMessageBoxForm.Show($"File downloaded successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        });
                    }
                    catch (Exception ex)
                    {
                        SafeUpdate(() => {
                            DarkMessageBoxForm.Show($"Download failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            lblStatus.Text = "Download failed";
                        });
                    }
                    finally
                    {
                        SafeUpdate(() => {
                            btnDownload.Enabled = true;
                            _progressOverlay.Visible = false;
                        });
                    }
                }
            }
            else
            {
                // Multiple Files Download as ZIP
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "Save multiple files as ZIP archive";
                    sfd.FileName = "Files.zip";
                    sfd.Filter = "ZIP Archive (*.zip)|*.zip";

                    if (sfd.ShowDialog() != DialogResult.OK) return;

                    try
                    {
                        SafeUpdate(() => {
                            lblStatus.Text = $"Downloading and compressing {listFiles.SelectedItems.Count} files...";
                            btnDownload.Enabled = false;
                            _progressOverlay.Visible = true;
                            _progressBar.Visible = true;
                            // The bar's maximum is the number of selected rows; rows with an empty
                            // Tag are skipped below and do not advance it.
                            _progressBar.Maximum = listFiles.SelectedItems.Count;
                            _progressBar.Value = 0;
                        });

                        // FileMode.Create truncates an existing file. Both streams are disposed
                        // when this block ends, which completes the archive before the success
                        // message is shown.
                        using (var fileStream = new FileStream(sfd.FileName, FileMode.Create))
                        using (var archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Create))
                        {
                            int count = 0;
                            // Files are fetched one after another. A failure ends the loop and
                            // goes to the catch, and the using blocks still close the archive with
                            // the entries written so far.
                            foreach (ListViewItem item in listFiles.SelectedItems)
                            {
                                string remoteFileName = item.Tag?.ToString();
                                if (string.IsNullOrEmpty(remoteFileName)) continue;

                                // count is incremented before the fetch, so the status reads
                                // "Downloading 1 of N" while the first file is still in transit.
                                count++;

                                SafeUpdate(() => {
                                    lblStatus.Text = $"Downloading {count} of {listFiles.SelectedItems.Count}...";
                                    _progressBar.Value = count;
                                });

                                byte[] content = await _client.DownloadFileAsync(remoteFileName);

                                // Replace path separators (/) with underscores so ZIP entries stay flat
                                string entryName = remoteFileName.Replace("/", "_");
                                var entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
                                using (var entryStream = entry.Open())
                                {
                                    entryStream.Write(content, 0, content.Length);
                                }
                            }
                        }

                        SafeUpdate(() => {
                            lblStatus.Text = "Download and compression complete";
                            _progressBar.Visible = false;
                            // The number shown is the count of selected rows, which includes any
                            // rows skipped for an empty Tag.
                            DarkMessageBoxForm.Show($"{listFiles.SelectedItems.Count} files downloaded and compressed successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        });
                    }
                    catch (Exception ex)
                    {
                        SafeUpdate(() => {
                            DarkMessageBoxForm.Show($"Download failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            lblStatus.Text = "Download failed";
                            _progressBar.Visible = false;
                        });
                    }
                    finally
                    {
                        SafeUpdate(() => {
                            btnDownload.Enabled = true;
                            _progressOverlay.Visible = false;
                            _progressBar.Visible = false;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every selected row after one confirmation, sending one request per file in
        /// selection order, then reloads the listing.
        /// </summary>
        private async Task DeleteFile()
        {
            if (listFiles.SelectedItems.Count == 0)
            {
                DarkMessageBoxForm.Show("Please select at least one file to delete.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Remote names are copied into a list before the confirmation dialog, so the files
            // deleted are exactly those selected when Delete was pressed; rows with an empty Tag
            // are left out.
            var selectedFiles = listFiles.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag?.ToString()).Where(t => !string.IsNullOrEmpty(t)).ToList();
            if (selectedFiles.Count == 0) return;

            string confirmMsg = selectedFiles.Count == 1
                ? $"Are you sure you want to delete:\n\n{selectedFiles[0]}\n\nThis action cannot be undone."
                : $"Are you sure you want to delete {selectedFiles.Count} files?\n\nThis action cannot be undone.";

            var result = DarkMessageBoxForm.Show(confirmMsg, "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;

            try
            {
                SafeUpdate(() => {
                    lblStatus.Text = $"Deleting {selectedFiles.Count} files...";
                    btnDelete.Enabled = false;
                    _progressOverlay.Visible = true;
                });
                
                // Requests run one at a time. The first failure goes to the catch, so later files
                // are not attempted and the listing is not reloaded.
                foreach (var fileName in selectedFiles)
                {
                    await _client.DeleteFileAsync(fileName);
                }

                SafeUpdate(() => lblStatus.Text = $"{selectedFiles.Count} file(s) deleted");
                await LoadFiles();
            }
            catch (Exception ex)
            {
                SafeUpdate(() => {
                    DarkMessageBoxForm.Show($"Delete failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Delete failed";
                });
            }
            finally
            {
                SafeUpdate(() => {
                    btnDelete.Enabled = true;
                    _progressOverlay.Visible = false;
                });
            }
        }
    }
}
