/*
 * Static helpers that each create one themed control, add it to the given parent and return it, so
 * the caller can keep it in a field and adjust it further. Positions are absolute pixels chosen by
 * the caller. Labels always sit at x = 30, so the dialogs place inputs at a left of 130 or 140 and
 * give each label a top 3 pixels below its input's top to line up the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// The fields of the small dark dialogs (Connect, Sign in, AI settings): a label column at the
    /// left, inputs and buttons in the colours of LicenseForm.
    /// </summary>
    internal static class DialogLayout
    {
        /// <summary>
        /// Shared colours: the input background serves text boxes and combo boxes, and the accent
        /// is the button background.
        /// </summary>
        private static readonly Color InputBack = Color.FromArgb(15, 23, 42);
        private static readonly Color Accent = Color.FromArgb(94, 234, 212);

        public static Label AddLabel(Control parent, string text, int top)
        {
            // AutoSize lets the label grow to fit its text. Each call creates its own Font
            // instance.
            var label = new Label { Text = text, AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 9F), Location = new Point(30, top) };
            parent.Controls.Add(label);
            return label;
        }

        public static TextBox AddTextBox(Control parent, string name, int left, int top, int width)
        {
            var box = new TextBox
            {
                Name = name,
                BackColor = InputBack,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(left, top),
                Size = new Size(width, 25)
            };
            parent.Controls.Add(box);
            return box;
        }

        public static ComboBox AddComboBox(Control parent, string name, ComboBoxStyle style, int left, int top, int width)
        {
            var combo = new ComboBox
            {
                Name = name,
                DropDownStyle = style,
                BackColor = InputBack,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                Location = new Point(left, top),
                Size = new Size(width, 25)
            };
            parent.Controls.Add(combo);
            return combo;
        }

        public static Button AddButton(Control parent, string name, string text, int left, int top, EventHandler click)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                BackColor = Accent,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(10, 24, 61),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(left, top),
                Size = new Size(100, 35),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            // The click handler is attached at creation, so callers pass the method here and need
            // not wire it later.
            button.Click += click;
            parent.Controls.Add(button);
            return button;
        }

        public static Label AddStatus(Control parent, int top, int maxWidth)
        {
            // A MaximumSize height of 0 caps only the width, so long status messages wrap onto new
            // lines instead of running past maxWidth.
            var label = new Label { Name = "lblStatus", AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(30, top), MaximumSize = new Size(maxWidth, 0) };
            parent.Controls.Add(label);
            return label;
        }
    }
}
