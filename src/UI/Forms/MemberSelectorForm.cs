/*
 * A modal dialog for choosing members of one dimension. The left tree shows the dimension's
 * hierarchy, the right list holds the chosen values, and OK copies that list into SelectedValues.
 * The constructor seeds the list from any current selection, and the tree is filled asynchronously
 * when the form loads, from cached metadata and, when a dataset id is given, narrowed to members
 * found in that dataset. Each member node carries its name in Tag, and every add path goes through
 * AddMember, which skips values already listed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;

using Captain_EPM_Addin.UI.Controls;
namespace Captain_EPM_Addin.UI.Forms
{
    public class MemberSelectorForm : CaptainForm
    {
        private string _datasetId;
        private DashboardService _dashboardService;
        private TreeView treeMembers;
        private ListBox listSelected;
        private TextBox txtSearch;
        private ModernButton btnAdd, btnRemove, btnRemoveAll, btnOK, btnCancel;
        private MetadataService _metadataService;
        private string _dimensionName;
        /// <summary>
        /// Replaced only in BtnOK_Click, so after Cancel it still holds the initial selection.
        /// </summary>
        public List<string> SelectedValues { get; private set; } = new List<string>();

        public MemberSelectorForm(string dimensionName, MetadataService metadataService, List<string> currentSelection = null, string datasetId = null)
        {
            _dimensionName = dimensionName;
            _metadataService = metadataService;
            _datasetId = datasetId;
            _dashboardService = new DashboardService();

            // A null selection leaves the list empty.
            if (currentSelection != null) SelectedValues.AddRange(currentSelection);
            
            // Must run before LoadSelection, which fills listSelected created here; the tree is
            // filled later, in the Load handler.
            InitializeComponent();
            Load += async (s, e) => await LoadMembersAsync();
            LoadSelection();
        }

        private async Task LoadMembersAsync()
        {
            treeMembers.Nodes.Clear();
            treeMembers.BeginUpdate();

            // Dimension lookup ignores case; dimension stays null when metadata or the named
            // dimension is missing.
            var metadata = _metadataService.GetCachedMetadata(null);
            var dimension = metadata != null
                ? metadata.Dimensions.FirstOrDefault(d => d.Name.Equals(_dimensionName, StringComparison.OrdinalIgnoreCase))
                : null;
            HashSet<string> validMembers = null;

            if (!string.IsNullOrEmpty(_datasetId))
            {
                this.Text += " (From Data Set)";
                try
                {
                    var list = await _dashboardService.GetDimensionMembersFromDatasetAsync(_datasetId, _dimensionName);
                    validMembers = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
                    // On success the whole title is replaced; on failure the tree holds only the
                    // error node and loading stops.
                    this.Text = $"Member Selection - {_dimensionName} (Found {validMembers.Count} items)";
                }
                catch (Exception ex)
                {
                    treeMembers.Nodes.Add(new TreeNode($"Error loading dataset: {ex.Message}"));
                    treeMembers.EndUpdate();
                    return;
                }
            }

            // Without metadata, build a flat dimension from the dataset values
            if (dimension == null)
            {
                // Each dataset value becomes a root with an empty parent, so the tree is flat.
                if (validMembers != null && validMembers.Count > 0)
                {
                    dimension = new Dimension { Name = _dimensionName, Members = new List<Member>() };
                    foreach (var name in validMembers)
                    {
                        dimension.Members.Add(new Member { Name = name, Parent = "" });
                    }
                }
                else
                {
                    treeMembers.Nodes.Add(new TreeNode($"Metadata not available for '{_dimensionName}' and no members found in dataset."));
                    treeMembers.EndUpdate();
                    return;
                }
            }

            // childMap groups children under their parent name; allMembers indexes by name, and a
            // repeated name keeps its last member.
            var childMap = new Dictionary<string, List<Member>>(StringComparer.OrdinalIgnoreCase);
            var roots = new List<Member>();
            var allMembers = new Dictionary<string, Member>(StringComparer.OrdinalIgnoreCase);

            foreach (var m in dimension.Members)
            {
                allMembers[m.Name] = m;
                if (!string.IsNullOrEmpty(m.Parent))
                {
                    if (!childMap.ContainsKey(m.Parent)) childMap[m.Parent] = new List<Member>();
                    childMap[m.Parent].Add(m);
                }
                else
                {
                    roots.Add(m);
                }
            }

            // Members whose parent is unknown are shown as roots
            foreach (var m in dimension.Members)
            {
                // Example: B has Parent "X" but no member is named X; B sits in childMap["X"],
                // which no root reaches, so it is added as a root here.
                if (!string.IsNullOrEmpty(m.Parent) && !allMembers.ContainsKey(m.Parent))
                {
                    roots.Add(m);
                }
            }

            // With no dataset the full tree is shown. An empty dataset result only reaches this
            // point when metadata exists, since the flat fallback returned earlier, and it also
            // falls back to the full tree.
            bool showFullTree = validMembers == null;
            if (validMembers != null && validMembers.Count == 0)
            {
                treeMembers.Nodes.Add(new TreeNode("⚠️ Warning: No members found in data set. Showing all metadata.") { ForeColor = Color.Red });
                showFullTree = true;
            }

            foreach (var root in roots)
            {
                var node = BuildNode(root, childMap, validMembers, showFullTree);
                if (node != null) treeMembers.Nodes.Add(node);
            }

            if (validMembers != null && validMembers.Count > 0)
            {
                // Dataset values absent from metadata go under a group node without a Tag, so
                // double-clicking that group adds nothing.
                var unknown = validMembers.Where(m => !allMembers.ContainsKey(m)).ToList();
                if (unknown.Count > 0)
                {
                    var unknownNode = new TreeNode("Unknown / Historical Members");
                    foreach (var name in unknown)
                    {
                        unknownNode.Nodes.Add(new TreeNode(name) { Tag = name });
                    }
                    treeMembers.Nodes.Add(unknownNode);
                }
            }

            if (treeMembers.Nodes.Count > 0)
            {
                treeMembers.Nodes[0].Expand();
            }

            treeMembers.EndUpdate();
        }
        /// <summary>
        /// Post-order recursion: children are built first, so a parent's visibility depends on
        /// them. Example: A→B→C with only C in the dataset keeps C as valid, then B and A as its
        /// ancestors, while a sibling D with no valid descendants returns null.
        /// </summary>
        private TreeNode BuildNode(Member m, Dictionary<string, List<Member>> childMap, HashSet<string> validMembers, bool showFullTree)
        {
            // Recursively find children (in metadata) that are valid
            var validChildNodes = new List<TreeNode>();
            if (childMap.ContainsKey(m.Name))
            {
                foreach (var child in childMap[m.Name])
                {
                    var childNode = BuildNode(child, childMap, validMembers, showFullTree);
                    if (childNode != null) validChildNodes.Add(childNode);
                }
            }

            bool isValid = validMembers != null && validMembers.Contains(m.Name);
            bool hasValidDescendants = validChildNodes.Count > 0;

            // Filter Leaf Nodes if in Filtered Mode
            if (!showFullTree && !isValid && !hasValidDescendants)
            {
                return null; // Prune this branch
            }

            string text = string.IsNullOrEmpty(m.Alias) ? m.Name : $"{m.Name} ({m.Alias})";
            var node = new TreeNode(text) { Tag = m.Name };

            // Bold marks nodes with visible children; in full-tree mode that is every member with
            // children.
            if (hasValidDescendants)
            {
                node.NodeFont = new Font(treeMembers.Font, FontStyle.Bold);
                node.Text = text;
            }

            foreach (var child in validChildNodes) node.Nodes.Add(child);
            
            return node;
        }

        /// <summary>
        /// Row 0 holds the search bar spanning all three columns. Enter in the search box and
        /// Delete in the selected list are handled here, and "&lt;&lt;" clears the list without
        /// touching the tree.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Member Selection - " + _dimensionName;
            Size = new Size(900, 650);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(10), BackColor = ThemeManager.Dark.Background };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Search
            var searchPanel = new Panel { Dock = DockStyle.Fill, Height = 30, BackColor = ThemeManager.Dark.Background };
            txtSearch = new TextBox { Left = 0, Top = 5, Width = 300, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, BorderStyle = BorderStyle.FixedSingle };
            var btnSearch = new ModernButton { Text = "Find", Left = 310, Top = 2, Width = 70, Height = 28, Style = ModernButton.ButtonStyle.Secondary };
            btnSearch.Click += (s, e) => SearchMember(txtSearch.Text);
            txtSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { SearchMember(txtSearch.Text); e.Handled = true; e.SuppressKeyPress = true; } };
            searchPanel.Controls.Add(txtSearch);
            searchPanel.Controls.Add(btnSearch);
            layout.Controls.Add(searchPanel, 0, 0);
            layout.SetColumnSpan(searchPanel, 3);

            // Left List (Members) - TreeView
            var grpLeft = new GroupBox { Text = "Available Members", Dock = DockStyle.Fill, ForeColor = ThemeManager.Dark.Accent, Font = ThemeManager.HeadingSmall };
            treeMembers = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            ThemeManager.StyleDarkTreeView(treeMembers);
            treeMembers.NodeMouseDoubleClick += (s, e) => AddMember(e.Node.Tag?.ToString());
            
            // Context Menu
            var ctx = new ContextMenuStrip();
            ctx.BackColor = ThemeManager.Dark.Surface; ctx.ForeColor = ThemeManager.Dark.TextPrimary;
            ctx.Items.Add("Select Member", null, (s,e) => AddFromContext("Member"));
            ctx.Items.Add("Select Children", null, (s,e) => AddFromContext("Children"));
            ctx.Items.Add("Select Descendants", null, (s,e) => AddFromContext("Descendants"));
            ctx.Items.Add("Select Level 0 Descendants", null, (s,e) => AddFromContext("ILvl0Descendants"));
            ctx.Items.Add("Select Ancestors", null, (s,e) => AddFromContext("Ancestors"));
            treeMembers.ContextMenuStrip = ctx;

            grpLeft.Controls.Add(treeMembers);
            layout.Controls.Add(grpLeft, 0, 1);

            // Middle Buttons
            var midPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.Dark.Background };
            btnAdd = new ModernButton { Text = ">", Top = 150, Left = 5, Width = 50, Height = 32, Style = ModernButton.ButtonStyle.Secondary };
            btnRemove = new ModernButton { Text = "<", Top = 200, Left = 5, Width = 50, Height = 32, Style = ModernButton.ButtonStyle.Secondary };
            btnRemoveAll = new ModernButton { Text = "<<", Top = 250, Left = 5, Width = 50, Height = 32, Style = ModernButton.ButtonStyle.Ghost };

            btnAdd.Click += (s, e) => { if (treeMembers.SelectedNode != null) AddMember(treeMembers.SelectedNode.Tag?.ToString()); };
            btnRemove.Click += (s, e) => RemoveSelected();
            btnRemoveAll.Click += (s, e) => listSelected.Items.Clear();

            midPanel.Controls.Add(btnAdd);
            midPanel.Controls.Add(btnRemove);
            midPanel.Controls.Add(btnRemoveAll);
            layout.Controls.Add(midPanel, 1, 1);

            // Right List (Selected)
            var grpRight = new GroupBox { Text = "Selected Members", Dock = DockStyle.Fill, ForeColor = ThemeManager.Dark.Accent, Font = ThemeManager.HeadingSmall };
            listSelected = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended };
            ThemeManager.StyleDarkListBox(listSelected);
            listSelected.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveSelected(); };
            grpRight.Controls.Add(listSelected);
            layout.Controls.Add(grpRight, 2, 1);

            // Bottom Buttons
            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10), BackColor = ThemeManager.Dark.Surface };
            btnOK = new ModernButton { Text = "OK", Dock = DockStyle.Right, Width = 90, Style = ModernButton.ButtonStyle.DarkPrimary };
            btnOK.Click += BtnOK_Click;
            btnCancel = new ModernButton { Text = "Cancel", Dock = DockStyle.Right, Width = 90, Style = ModernButton.ButtonStyle.Ghost };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            
            btnPanel.Controls.Add(btnOK);
            btnPanel.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
            btnPanel.Controls.Add(btnCancel);

            Controls.Add(layout);
            Controls.Add(btnPanel);
        }

        /// <summary>
        /// Example: a node tagged Q1 with "Children" adds the text "Children(Q1)". Nodes without a
        /// Tag, such as the error, warning and group nodes, add nothing.
        /// </summary>
        private void AddFromContext(string func)
        {
             if (treeMembers.SelectedNode == null) return;
             string name = treeMembers.SelectedNode.Tag?.ToString();
             if (name == null) return;
             
             // Member: just the name "A"; otherwise "Func(A)"
             if (func == "Member") AddMember(name);
             else AddMember($"{func}({name})");
        }

        private void AddMember(string val)
        {
            if (val == null) return;
            // ListBox matching uses string equality, so only exact, case-sensitive duplicates are
            // skipped.
            if (!listSelected.Items.Contains(val)) listSelected.Items.Add(val);
        }

        private void RemoveSelected()
        {
            // The selected items are copied first because removing items changes SelectedItems
            // while it is being enumerated.
            foreach (var item in listSelected.SelectedItems.Cast<string>().ToList())
                listSelected.Items.Remove(item);
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // A new list in display order; setting DialogResult closes the modal form.
            SelectedValues = listSelected.Items.Cast<string>().ToList();
            DialogResult = DialogResult.OK;
        }

        private void LoadSelection()
        {
            listSelected.Items.Clear();
            foreach(var s in SelectedValues) listSelected.Items.Add(s);
        }

        private void SearchMember(string text)
        {
            // Blank input is ignored with no message.
            if (string.IsNullOrWhiteSpace(text)) return;
            
            // Recursive search
            var node = FindNode(treeMembers.Nodes, text);
            if (node != null)
            {
                treeMembers.SelectedNode = node;
                // EnsureVisible expands collapsed ancestors, so matches deep in the tree are
                // revealed.
                node.EnsureVisible();
                treeMembers.Focus();
            }
            else
            {
                 MessageBox.Show("Member not found.", "Search");
            }
        }

        /// <summary>
        /// Depth-first, parent before children, returning the first hit. Text is matched as a
        /// substring, so "Q1" can match "Q10" or an alias shown in parentheses, while Tag must
        /// match exactly, ignoring case.
        /// </summary>
        private TreeNode FindNode(TreeNodeCollection nodes, string text)
        {
            foreach (TreeNode n in nodes)
            {
                // Check Text (Name) or Tag (Name)
                if (n.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.Equals(n.Tag?.ToString(), text, StringComparison.OrdinalIgnoreCase))
                {
                    return n;
                }

                var result = FindNode(n.Nodes, text);
                if (result != null) return result;
            }
            return null;
        }
    }
}
