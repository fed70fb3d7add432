/*
 * Shows notifications as a scrolling stack of clickable cards inside the shared themed form. The
 * constructor builds the controls once, and LoadNotifications then rebuilds the list from
 * NotificationService.CurrentNotifications, asking the server for notifications when that list is
 * empty. Each card reads and changes one NotificationDto: a click marks it read on screen and on
 * the server, then opens its link if the link is an absolute http or https address. The header
 * button clears everything through the service and reloads the list.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using System.Net.Http;

namespace Captain_EPM_Addin.UI.Forms
{
    public class NotificationForm : CaptainForm
    {
        private Panel pnlContainer;
        /// <summary>
        /// Kept as the first child of the list panel, so it is the only thing shown when there are
        /// no cards.
        /// </summary>
        private Label lblEmpty;
        private ModernButton btnClearAll;

        public NotificationForm()
        {
            // SetupUI must run first, because LoadNotifications uses pnlContainer, lblEmpty and
            // btnClearAll, which are created there.
            SetupUI();
            LoadNotifications();
        }

        private void SetupUI()
        {
            this.Text = "Notifications";
            this.Size = new Size(420, 560);
            this.MaximizeBox = false;
            this.BackColor = ThemeManager.Dark.Background;

            // Mark All Read button — right side of header
            btnClearAll = new ModernButton
            {
                Text = "Mark All Read",
                Width = 120,
                Height = 28,
                Style = ModernButton.ButtonStyle.DarkGhost,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(this.Width - 146, 10),
                Cursor = Cursors.Hand
            };
            btnClearAll.Click += async (s, e) =>
            {
                // Disabled to block repeat clicks while the clear runs; LoadNotifications turns it
                // back on only when it finds notifications to show.
                btnClearAll.Enabled = false;
                // A failure here is caught inside this async handler, so the list is still
                // reloaded and the button state restored.
                try
                {
                    await new NotificationService().ClearAllAsync();
                }
                catch { }
                LoadNotifications();
            };
            // Added to the header panel of the base form. With a width of 420 the button starts at
            // x 274, and its right anchor keeps that gap when the form is resized.
            _pnlHeader.Controls.Add(btnClearAll);
            btnClearAll.BringToFront();

            pnlContainer = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = ThemeManager.Dark.Background,
                Padding = new Padding(0)
            };

            lblEmpty = new Label
            {
                Text = "No new notifications",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = ThemeManager.Dark.TextMuted,
                Font = ThemeManager.BodyRegular,
                Visible = false
            };
            pnlContainer.Controls.Add(lblEmpty);

            AddBodyControl(pnlContainer);
        }

        private async void LoadNotifications()
        {
            // Clearing removes every card and also the empty label, so the label is put back
            // before any cards are added.
            pnlContainer.Controls.Clear();
            pnlContainer.Controls.Add(lblEmpty);

            var notifications = NotificationService.CurrentNotifications;
            // A null list and an empty list are handled the same way.
            if (notifications == null || notifications.Count == 0)
            {
                lblEmpty.Visible = true;
                btnClearAll.Visible = false; // hide when nothing to clear

                try
                {
                    // The fetched list only decides whether to reload. The recursive call reads
                    // CurrentNotifications again rather than using this local value, and a fetch
                    // error leaves the empty label showing.
                    notifications = await new NotificationService().FetchNotificationsAsync();
                    if (notifications != null && notifications.Count > 0)
                    {
                        LoadNotifications(); // We refresh to proceed to filling areas
                    }
                }
                catch { }

                return;
            }

            lblEmpty.Visible = false;
            btnClearAll.Visible = true;
            btnClearAll.Enabled = true; // was disabled during clear or not

            // Cards are stacked by hand. Each card is 90 high plus a 6-pixel gap, so the third
            // card's Top is 192.
            int yPos = 0;
            foreach (var item in notifications)
            {
                Panel card = CreateCard(item);
                card.Top = yPos;
                pnlContainer.Controls.Add(card);
                yPos += card.Height + 6;
            }
        }

        private Panel CreateCard(NotificationDto item)
        {
            Panel p = new Panel
            {
                Width = pnlContainer.Width - 32, // Account for margins
                Height = 90,
                BackColor = ThemeManager.Dark.Surface,
                Cursor = Cursors.Hand,
                Padding = new Padding(16, 12, 16, 12),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // Draw premium border/unread indicator
            p.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller than the panel so the right and bottom edges
                // of the border are drawn inside it.
                var rect = new Rectangle(0, 0, p.Width - 1, p.Height - 1);

                using (var pen = new Pen(ThemeManager.Dark.Border, 1f))
                using (var path = ThemeManager.GetRoundedRectPath(rect, 8))
                {
                    e.Graphics.DrawPath(pen, path);
                }

                if (!item.IsRead)
                {
                    using (var b = new SolidBrush(ThemeManager.Dark.Accent))
                    {
                        // For a 90-high card the unread bar is 4 wide and runs from y 16 to y 74,
                        // centred vertically.
                        Rectangle indicate = new Rectangle(0, 16, 4, p.Height - 32);
                        e.Graphics.FillRectangle(b, indicate);
                    }
                }
            };

            Label lblTitle = new Label
            {
                Text = item.Title,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = item.IsRead ? ThemeManager.Dark.TextSecondary : ThemeManager.Dark.TextPrimary,
                Location = new Point(14, 12),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            Label lblDate = new Label
            {
                Text = item.CreatedAt.ToLocalTime().ToString("g"),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = ThemeManager.Dark.TextMuted,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            // Placed after creation because PreferredWidth needs the text already set. Its right
            // edge sits 14 pixels inside the card, matching the title's left inset.
            lblDate.Location = new Point(p.Width - lblDate.PreferredWidth - 14, 14);
            lblDate.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // Starts at y 38 and is 40 high (90 - 50), ending 12 pixels above the bottom and 14
            // pixels in from each side; it stretches with the card.
            Label lblMessage = new Label
            {
                Text = item.Message,
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.TextSecondary,
                Location = new Point(14, 38),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(p.Width - 28, p.Height - 50),
                BackColor = Color.Transparent
            };

            p.Controls.Add(lblTitle);
            p.Controls.Add(lblMessage);
            p.Controls.Add(lblDate);

            // The card and its labels share this one handler. It awaits the server call before
            // opening any link, so the link opens only after the read state has settled.
            EventHandler clickAction = async (s, e) =>
            {
                if (!item.IsRead)
                {
                    // Shown as read straight away, before the server call; if that call fails the
                    // card is shown unread again.
                    item.IsRead = true;
                    lblTitle.ForeColor = ThemeManager.Dark.TextSecondary;
                    p.Invalidate(); // repaint to remove the indicator bar

                    try
                    {
                        await new NotificationService().MarkAsReadAsync(item.Id);
                    }
                    catch
                    {
                        item.IsRead = false;
                        lblTitle.ForeColor = ThemeManager.Dark.TextPrimary;
                        p.Invalidate();
                    }
                }

                // The link opens whether or not the item was already read.
                if (!string.IsNullOrEmpty(item.Link))
                {
                    Uri linkUri;
                    // A rejected link shows the same message as a failed launch, and nothing is
                    // started.
                    if (!TryGetWebLink(item.Link, out linkUri))
                    {
                        MessageBox.Show("Failed to open link: " + item.Link);
                        return;
                    }

                    try
                    {
                        System.Diagnostics.Process.Start(linkUri.AbsoluteUri);
                    }
                    catch
                    {
                        MessageBox.Show("Failed to open link: " + item.Link);
                    }
                }
            };

            p.Click += clickAction;
            // Labels do not pass clicks to their parent, so each child gets the handler too. This
            // loop must come after the Controls.Add calls above so that it reaches all three
            // labels.
            foreach (Control ctrl in p.Controls)
            {
                ctrl.Click += clickAction;
            }

            return p;
        }

        private static bool TryGetWebLink(string link, out Uri uri)
        {
            // Trims the text first, then accepts only absolute http or https URIs. A padded https
            // address passes, while a file URI or a bare host name with no scheme is rejected.
            return Uri.TryCreate(link.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
