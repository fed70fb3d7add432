/*
 * Collects runtime prompt values for a job in a modal dialog. The constructor reads the JSON token
 * into prompt definitions and then builds one label and one text box per prompt inside a scrolling
 * panel. The token can be an array of objects with name, promptText, dataType, defaultValue and
 * required. It can also be a plain object, whose properties each become a required string prompt.
 * A footer button lets the user append extra optional variables through a small name dialog. On
 * Execute, each box's text is copied into UserInputs by prompt name, but a blank required prompt
 * keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class JobRtpForm : CaptainForm
    {
        /// <summary>
        /// Cleared at the start of each Execute click. If validation stops partway, it holds only
        /// the prompts checked before the failing one.
        /// </summary>
        public Dictionary<string, string> UserInputs { get; private set; }

        private List<RtpDefinition> _rtps;
        /// <summary>
        /// Keyed by prompt name so BtnOk_Click can find each definition's box. A repeated name maps
        /// to the box added last.
        /// </summary>
        private Dictionary<string, Control> _inputControls;

        /// <summary>
        /// Next free vertical offset in the panel. Each prompt advances it by 62 (22 + 40), so with
        /// definitions present the second label starts at 24 + 40 + 62 = 126.
        /// </summary>
        private int _yPos;
        private int _padding = 24;
        private Panel _dynamicPanel;

        public JobRtpForm(string jobName, JToken rtpToken)
        {
            _rtps = new List<RtpDefinition>();
            _inputControls = new Dictionary<string, Control>();
            UserInputs = new Dictionary<string, string>();

            // Parse the RTPs from the JSON
            if (rtpToken != null)
            {
                if (rtpToken is JArray arr)
                {
                    foreach (var t in arr)
                    {
                        // A missing promptText falls back to the name, a missing dataType becomes
                        // "string", and a missing required flag counts as optional.
                        _rtps.Add(new RtpDefinition
                        {
                            Name = t["name"]?.ToString() ?? "",
                            PromptText = t["promptText"]?.ToString() ?? t["name"]?.ToString() ?? "",
                            DataType = t["dataType"]?.ToString() ?? "string",
                            DefaultValue = t["defaultValue"]?.ToString() ?? "",
                            Required = t["required"]?.Value<bool>() ?? false
                        });
                    }
                }
                else if (rtpToken is JObject obj)
                {
                    // Object form: each property name is the prompt, and the property's text is
                    // the default.
                    foreach (var prop in obj.Properties())
                    {
                        _rtps.Add(new RtpDefinition
                        {
                            Name = prop.Name,
                            PromptText = prop.Name,
                            DataType = "string",
                            DefaultValue = prop.Value?.ToString() ?? "",
                            Required = true
                        });
                    }
                }
            }

            // Layout must follow parsing, because it creates one control pair per parsed
            // definition.
            InitializeComponent(jobName);
        }

        /// <summary>
        /// Footer buttons are placed from the 450 form width: Execute at 450 - 24 - 10 - 200 - 10 =
        /// 206, and Cancel at 450 - 24 - 26 - 100 = 300, both 14 pixels below the footer top.
        /// </summary>
        private void InitializeComponent(string jobName)
        {
            this.Text = "Runtime Prompts - " + jobName;
            this.Width = 450;
            this.Height = 500;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(2, 12, 21); // bg-base
            this.ForeColor = Color.FromArgb(226, 232, 240); // text-primary
            this.Font = new Font("Segoe UI", 9F);

            _dynamicPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.Transparent
            };
            this.Controls.Add(_dynamicPanel);

            _yPos = _padding;

            // Description
            var descLabel = new Label
            {
                Text = "Please provide values for the following parameters:",
                Location = new Point(_padding, _yPos),
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 10F),
                ForeColor = Color.FromArgb(94, 234, 212) // teal-primary
            };
            _dynamicPanel.Controls.Add(descLabel);
            _yPos += 40;

            if (_rtps.Count == 0)
            {
                var noRtpLabel = new Label
                {
                    Text = "No runtime prompt definitions could be automatically fetched.\nYou can manually add custom variables below if needed.",
                    Location = new Point(_padding, _yPos),
                    AutoSize = true,
                    ForeColor = Color.Orange
                };
                _dynamicPanel.Controls.Add(noRtpLabel);
                _yPos += 50;
            }

            foreach (var rtp in _rtps)
            {
                AddRtpControl(rtp);
            }

            // Add Footer Buttons (on the main form, below dynamic panel)
            var bottomPanel = new Panel
            {
                Height = 60,
                Dock = DockStyle.Bottom,
                BackColor = Color.FromArgb(10, 20, 35) // Darker footer
            };

            var addManualBtn = new Button
            {
                Text = "➕ Add Manual Variable",
                Width = 160,
                Height = 32,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.FromArgb(226, 232, 240),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                Cursor = Cursors.Hand,
                Location = new Point(_padding, 14)
            };
            addManualBtn.FlatAppearance.BorderSize = 1;
            addManualBtn.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
            addManualBtn.Click += BtnAddManual_Click;

            var okBtn = new Button
            {
                Text = "▶ Execute",
                DialogResult = DialogResult.OK,
                Width = 100,
                Height = 32,
                BackColor = Color.FromArgb(25, 197, 163), // teal-bright
                ForeColor = Color.FromArgb(2, 12, 21),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9F),
                Cursor = Cursors.Hand
            };
            okBtn.FlatAppearance.BorderSize = 0;
            okBtn.Location = new Point(this.Width - _padding - 10 - (okBtn.Width * 2) - 10, 14);
            okBtn.Click += BtnOk_Click;

            var cancelBtn = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Width = 100,
                Height = 32,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.FromArgb(226, 232, 240),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                Cursor = Cursors.Hand
            };
            cancelBtn.FlatAppearance.BorderSize = 1;
            cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
            cancelBtn.Location = new Point(this.Width - _padding - 26 - cancelBtn.Width, 14);

            bottomPanel.Controls.Add(addManualBtn);
            bottomPanel.Controls.Add(okBtn);
            bottomPanel.Controls.Add(cancelBtn);
            this.Controls.Add(bottomPanel);
            
            // Re-bring the dynamic panel to the front so it doesn't hide under the footer panel
            _dynamicPanel.BringToFront();
        }

        /// <summary>
        /// Appends a label and text box at _yPos. Both are 450 - 48 - 40 = 362 pixels wide.
        /// </summary>
        private void AddRtpControl(RtpDefinition rtp)
        {
            // Required prompts are marked with a trailing asterisk.
            string displayText = rtp.Required ? rtp.PromptText + " *" : rtp.PromptText;

            var lbl = new Label
            {
                Text = displayText,
                Location = new Point(_padding, _yPos),
                Width = this.Width - (_padding * 2) - 40, // account for scrollbar
                AutoSize = false,
                Height = 20,
                ForeColor = Color.FromArgb(148, 163, 184) // text-muted
            };
            _dynamicPanel.Controls.Add(lbl);
            _yPos += 22;

            var txtInput = new TextBox
            {
                Location = new Point(_padding, _yPos),
                Width = this.Width - (_padding * 2) - 40,
                Text = rtp.DefaultValue,
                BackColor = Color.FromArgb(10, 25, 45), // bg-input
                ForeColor = Color.FromArgb(226, 232, 240), // text-primary
                BorderStyle = BorderStyle.FixedSingle
            };
            _dynamicPanel.Controls.Add(txtInput);
            
            // Registering the box under the prompt name is what lets its value reach UserInputs
            // and lets duplicate manual names be detected.
            _inputControls[rtp.Name] = txtInput;
            
            _yPos += 40; // Spacing between fields
        }

        private void BtnAddManual_Click(object sender, EventArgs e)
        {
            // The name dialog is disposed when this block ends, so its text is read inside it.
            using (var form = new Form())
            {
                form.Text = "Add Variable";
                form.BackColor = Color.FromArgb(10, 25, 45);
                form.ForeColor = Color.White;
                form.Width = 300;
                form.Height = 150;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;

                var lbl = new Label { Left=20, Top=20, Text="Variable Name:", ForeColor=Color.White, AutoSize=true };
                var txt = new TextBox { Left=20, Top=45, Width=240, BackColor=Color.FromArgb(15, 30, 50), ForeColor=Color.White, BorderStyle=BorderStyle.FixedSingle };
                var btnOk = new Button { Text="Add", Left=160, Width=100, Top=75, BackColor=Color.FromArgb(30, 41, 59), FlatStyle=FlatStyle.Flat, ForeColor=Color.White, DialogResult=DialogResult.OK };
                
                form.Controls.Add(lbl);
                form.Controls.Add(txt);
                form.Controls.Add(btnOk);
                form.AcceptButton = btnOk;

                // Closing without Add, or entering a blank or whitespace-only name, changes
                // nothing.
                if (form.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(txt.Text))
                {
                    string varName = txt.Text.Trim();
                    // The check uses the trimmed name and the dictionary's default string
                    // comparison, which is case-sensitive.
                    if (_inputControls.ContainsKey(varName))
                    {
                        MessageBox.Show("Variable already exists.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    var newRtp = new RtpDefinition
                    {
                        Name = varName,
                        PromptText = varName,
                        DataType = "string",
                        DefaultValue = "",
                        Required = false
                    };

                    _rtps.Add(newRtp);
                    AddRtpControl(newRtp);
                    
                    // The new box is appended at the bottom of the panel, so it is scrolled into
                    // view and focused.
                    _dynamicPanel.ScrollControlIntoView(_inputControls[varName]);
                    _inputControls[varName].Focus();
                }
            }
        }

        /// <summary>
        /// Prompts are checked in definition order, so the first blank required one is reported.
        /// Required checks use trimmed text, but values are stored as typed.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            UserInputs.Clear();
            
            foreach (var rtp in _rtps)
            {
                if (_inputControls.TryGetValue(rtp.Name, out Control ctrl))
                {
                    // Validate required
                    string val = ctrl.Text;
                    if (rtp.Required && string.IsNullOrEmpty(val.Trim()))
                    {
                        MessageBox.Show($"'{rtp.PromptText}' is required.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // The Execute button's OK result would otherwise close the dialog after
                        // this handler.
                        this.DialogResult = DialogResult.None; // Prevent close
                        ctrl.Focus();
                        return;
                    }
                    
                    UserInputs[rtp.Name] = val;
                }
            }
        }

        /// <summary>
        /// Holds one prompt: its key in UserInputs, its label text, type name, initial box text and
        /// whether a value is needed.
        /// </summary>
        private class RtpDefinition
        {
            public string Name { get; set; }
            public string PromptText { get; set; }
            public string DataType { get; set; }
            public string DefaultValue { get; set; }
            public bool Required { get; set; }
        }
    }
}
