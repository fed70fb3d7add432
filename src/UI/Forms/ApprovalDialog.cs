/*
 * Builds a small form whose rows are stacked from a running top offset, so a reviewer row, when
 * present, pushes the comments box and buttons down. The primary button carries the action's name
 * and closes with OK only once any required reviewer is filled in. Cancel, whether clicked or
 * reached with Escape, closes with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Asks for the comments of a workflow action (Submit, Approve, Reject) and, when the action
    /// needs one, the reviewer. Callers read Reviewer and Comments after DialogResult.OK.
    /// </summary>
    public class ApprovalDialog : CaptainForm
    {
        private readonly bool _requireReviewer;
        private TextBox txtReviewer;
        private TextBox txtComments;

        /// <summary>
        /// Trimmed on each read, so a reviewer made only of spaces counts as empty in the OK check.
        /// </summary>
        public string Reviewer => txtReviewer.Text.Trim();
        public string Comments => txtComments.Text.Trim();

        public ApprovalDialog(string action, bool requireReviewer)
        {
            _requireReviewer = requireReviewer;
            this.Text = action;
            // The 70 extra pixels of height match the offset the reviewer row adds to everything
            // below it.
            this.Size = new Size(460, requireReviewer ? 380 : 310);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Worked example: with a reviewer, the comments label sits at 140 and the buttons at
            // 270. Without one, the comments label sits at 70 and the buttons at 200.
            int top = 70;
            // The reviewer row exists only when the action asks for one; otherwise Reviewer stays "".
            txtReviewer = new TextBox { Left = 30, Top = top + 25, Width = 380, Font = ThemeManager.BodyRegular, Visible = requireReviewer };
            if (requireReviewer)
            {
                AddLabel("Reviewer (email)", top);
                AddBodyControl(txtReviewer);
                top += 70;
            }

            AddLabel("Comments", top);
            txtComments = new TextBox { Left = 30, Top = top + 25, Width = 380, Height = 90, Multiline = true, Font = ThemeManager.BodyRegular };
            AddBodyControl(txtComments);

            var btnOk = new ModernButton { Text = action, Left = 190, Top = top + 130, Width = 120, Height = 36, Style = ModernButton.ButtonStyle.Primary };
            btnOk.Click += (s, e) =>
            {
                // Only the reviewer is validated, and empty comments are accepted. The warning
                // returns without closing, so the typed text is kept.
                if (_requireReviewer && string.IsNullOrEmpty(Reviewer))
                {
                    MessageBox.Show("Please enter a reviewer.", action, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            var btnCancel = new ModernButton { Text = "Cancel", Left = 320, Top = top + 130, Width = 90, Height = 36, Style = ModernButton.ButtonStyle.Ghost };
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            AddBodyControl(btnOk);
            AddBodyControl(btnCancel);
            // Escape presses this button, giving the same Cancel result as a click.
            this.CancelButton = btnCancel;
        }

        private void AddLabel(string text, int top)
        {
            AddBodyControl(new Label { Text = text, Left = 30, Top = top, AutoSize = true, Font = ThemeManager.BodyRegular, ForeColor = ThemeManager.TextSecondary });
        }
    }
}
