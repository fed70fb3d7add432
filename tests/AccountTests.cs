using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Forms;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>Licence, Captain sign-in, tenant users and groups, notifications, against the backend stand-in.</summary>
    public class AccountTests : IDisposable
    {
        private readonly Servers.StubServer _backend = Stand.Start("backend");
        /// <summary>
        /// Kept so Dispose can restore the real output; otherwise later tests would keep writing
        /// into this instance's log.
        /// </summary>
        private readonly TextWriter _stdout = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly TestEnvironment _env;

        public AccountTests()
        {
            _env = new TestEnvironment(backend: _backend, ui: true);
            Console.SetOut(TextWriter.Synchronized(_log)); // the stand-in logs requests and its mail here
        }

        public void Dispose()
        {
            Console.SetOut(_stdout);
            _env.Dispose();
            _backend.Stop();
        }

        // Waits off the UI context, where the call's continuations would wait for this blocked thread.
        private static T Run<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();
        /// <summary>
        /// GetAwaiter().GetResult() rethrows the task's own exception rather than an
        /// AggregateException, which lets callers assert on the exception's exact type and message.
        /// </summary>
        private static void Run(Func<Task> call) => Task.Run(call).GetAwaiter().GetResult();

        /// <summary>
        /// The search is recursive, and Single throws if no control or more than one control has
        /// that name, so a renamed control fails the test at once.
        /// </summary>
        private static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>Runs a ribbon callback that shows a modal T; step gets the open form on each tick until it returns true.</summary>
        private static void Drive<T>(Action open, Func<T, bool> step) where T : Form
        {
            // Counts only ticks where a form is open and the step said no; at 100 ms each, 300
            // ticks is about 30 seconds before the form is closed anyway.
            int ticks = 0;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<T>().FirstOrDefault();
                    // Because of the short-circuit, ticks only grows when step returns false;
                    // closing the form ends its ShowDialog so open returns.
                    if (form != null && (step(form) || ++ticks > 300)) { timer.Stop(); form.Close(); }
                };
                timer.Start();
                // Blocks in the modal loop of the form it shows; the timer's ticks run on this
                // same thread inside that loop.
                open();
            }
        }

        [Fact]
        public void LicenseActivationIgnoresAnEmptyKeyAndShowsTheServersRefusal()
        {
            string afterEmpty = null;
            var status = "";
            Drive<LicenseForm>(() => new Ribbon().OnLicense(null), form =>
            {
                var key = Find<TextBox>(form, "txtLicenseKey");
                status = Find<Label>(form, "lblStatus").Text;
                // True only on the first tick, so the empty key and the real key are each
                // submitted once.
                if (afterEmpty == null)
                {
                    // A whitespace-only key must leave the status empty, which the first assert
                    // checks.
                    key.Text = "   ";
                    Find<Button>(form, "btnActivate").PerformClick();
                    afterEmpty = Find<Label>(form, "lblStatus").Text;
                    key.Text = "CEPM-TEST-0001";
                    Find<Button>(form, "btnActivate").PerformClick();
                }
                // Done once the status is neither blank nor the in-progress text, meaning the
                // server's reply has been shown.
                return status != "" && status != "Connecting to server...";
            });

            Assert.Equal("", afterEmpty);
            Assert.Equal("This licence key is not valid.", status);
            Assert.False(Ribbon.LicenseService.IsLicensed);
        }

        /// <summary>Wrong password, forgot password, the temporary password from the mail, the forced change, signed in.</summary>
        [Fact]
        public void SignInThroughForgotPasswordAndForcedChangeSetsTheSession()
        {
            var seen = new List<string>();
            Drive<SignInForm>(() => new Ribbon().OnSignIn(null), form =>
            {
                string status = Find<Label>(form, "lblStatus").Text;
                // Acts once per distinct status; the step never returns true, so Drive ends when
                // the form closes itself after a successful sign-in, or at the tick cap.
                if (seen.Count > 0 && status == seen.Last()) return false;
                seen.Add(status);
                if (status == "")
                {
                    Find<TextBox>(form, "txtEmail").Text = Servers.BackendServer.SeedEmail;
                    Find<TextBox>(form, "txtPassword").Text = "wrong";
                    Find<Button>(form, "btnSignIn").PerformClick();
                }
                else if (status == "Invalid email or password.") Find<Button>(form, "btnForgot").PerformClick();
                else if (status.Contains("temporary password"))
                {
                    Find<TextBox>(form, "txtPassword").Text = Regex.Match(_log.ToString(), @"password is (\w+)").Groups[1].Value;
                    Find<Button>(form, "btnSignIn").PerformClick();
                }
                else if (Find<TextBox>(form, "txtNewPassword").Visible)
                {
                    Find<TextBox>(form, "txtNewPassword").Text = "Welcome2";
                    Find<Button>(form, "btnSignIn").PerformClick();
                }
                return false;
            });

            Assert.Contains("Invalid email or password.", seen);
            Assert.Contains(seen, s => s.StartsWith("Your password must be changed"));
            Assert.True(CaptainSession.IsLoggedIn);
            Assert.Equal(Servers.BackendServer.SeedEmail, CaptainSession.Email);
            Assert.Equal("demo", Ribbon.CurrentTenantId);
        }

        /// <summary>
        /// From the ribbon the control stops at its licence check. Behind it, the LicensingClient calls
        /// the control makes, with the pickers its buttons open, against the stand-in.
        /// </summary>
        [Fact]
        public void TenantUsersAndGroupsStopAtTheLicenceCheckAndTheClientCallsWorkBehindIt()
        {
            var closed = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // Every tick closes each open message box and records its title, so the ribbon
                // call below is not left waiting on one.
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()
                    .ForEach(f => { closed.Add(f.Text); f.Close(); });
                timer.Start();
                new Ribbon().OnTenantGroups(null);
                Stand.PumpUntil(() => closed.Count > 0, 10);
            }
            // The group form stays open behind the licence message; Single fails if it did not
            // open or opened twice.
            var gm = Application.OpenForms.OfType<GroupManagementForm>().Single();
            var control = Find<GroupManagementControl>(gm, "GroupManagementControl");
            // lblStatus is private, so it is read by reflection.
            string status = ((Label)typeof(GroupManagementControl).GetField("lblStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control)).Text;
            gm.Close();
            Assert.Single(closed);
            Assert.Equal("Error", status);

            // An empty key; the log pattern below accepts the licence header as either empty or
            // given.
            var client = new LicensingClient(""); // as the control builds it
            Run(() => client.CreateUserAsync("ann@captain.local", "User"));
            // Assert.Throws needs the exact type Exception, so the client must surface the
            // server's validation refusal as a plain Exception carrying its message.
            var bad = Assert.Throws<Exception>(() => Run(() => client.CreateUserAsync("ann", "User")));
            Assert.Contains("A valid email is required.", bad.Message);
            // Read after ann is created, so the list holds ann and the seeded user, and the
            // pickers below can offer ann.
            var users = Run(() => client.GetUsersAsync());
            Run(() => client.CreateGroupByKeyAsync("Finance", "Finance team"));
            Run(() => client.CreateGroupByKeyAsync("Sales", ""));
            var groups = Run(() => client.GetGroupsByLicenseAsync());
            var finance = groups.Single(g => g.Name == "Finance");

            using (var pick = new UserSelectionDialog(users)) // the Add Member button's picker
            {
                pick.Controls.OfType<ComboBox>().Single().SelectedItem = "ann@captain.local";
                Run(() => client.AddMemberAsync(finance.Id, pick.SelectedEmail, "Viewer"));
            }
            var members = Run(() => client.GetGroupMembersAsync(finance.Id));
            using (var edit = new MemberAssignmentDialog(users, members, finance.Name, finance.Description)) // Edit: take ann out
            {
                var controls = edit.Controls.Cast<Control>().ToList(); // before Show moves them into the body
                edit.Show();
                // The last ListView is taken as the members list, whose first item is ann, the
                // only member; "<" moves the selection into UserIdsToRemove.
                controls.OfType<ListView>().Last().Items[0].Selected = true;
                controls.OfType<Button>().Single(b => b.Text == "<").PerformClick();
                foreach (var id in edit.UserIdsToRemove) Run(() => client.RemoveMemberAsync(finance.Id, id));
            }
            var left = Run(() => client.GetGroupMembersAsync(finance.Id));
            Run(() => client.DeleteGroupAsync(groups.Single(g => g.Name == "Sales").Id));
            Run(() => client.DeleteUserAsync(users.Single(u => u.Email == "ann@captain.local").Id));

            // members was read before the removal, so it still holds ann.
            Assert.Equal("ann@captain.local", members.Single().Email);
            Assert.Empty(left);
            Assert.Equal(new[] { "Finance" }, Run(() => client.GetGroupsByLicenseAsync()).Select(g => g.Name));
            // After ann is deleted only the seeded account is left.
            Assert.Equal(new[] { Servers.BackendServer.SeedEmail }, Run(() => client.GetUsersAsync()).Select(u => u.Email));
            Assert.Matches(@"DELETE /api/TenantGroups/\d+ \(X-License-Key (empty|given)\)", _log.ToString());
        }

        /// <summary>
        /// The list is the signed-in user's: a card marked read leaves it, and after another user signs
        /// in the form lists that user's notifications and Mark All Read marks only theirs.
        /// </summary>
        [Fact]
        public void NotificationsListMarkOneReadAndMarkAllReadForTheSignedInUser()
        {
            // A null key here, unlike the empty string in the group test.
            var client = new LicensingClient(null);
            CaptainSession.Login(Run(() => client.LoginAsync(Servers.BackendServer.SeedEmail, Servers.BackendServer.SeedPassword)).User);
            Run(() => client.CreateUserAsync("bob@captain.local", "User"));
            // Each membership added produces an "Added to group" notification, so both users end
            // with two unread.
            foreach (var name in new[] { "Finance", "Sales" })
            {
                var g = Run(() => client.CreateGroupByKeyAsync(name, ""));
                Run(() => client.AddMemberAsync(g.Id, Servers.BackendServer.SeedEmail, "Viewer"));
                Run(() => client.AddMemberAsync(g.Id, "bob@captain.local", "Viewer"));
            }
            // Set inside open so it reads the container of whichever form is current, the seeded
            // user's first and then bob's.
            Func<List<Panel>> cards = null;
            Func<NotificationForm> open = () =>
            {
                new Ribbon().OnNotifications(null);
                var form = Application.OpenForms.OfType<NotificationForm>().Single();
                var list = (Panel)typeof(NotificationForm).GetField("pnlContainer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                cards = () => list.Controls.OfType<Panel>().ToList();
                return form;
            };
            Func<string, int> unread = email => Newtonsoft.Json.Linq.JArray.Parse(Run(() => new HttpClient().GetStringAsync($"{_backend.BaseUrl}/api/notifications?userEmail={email}"))).Count;

            var demoForm = open();
            bool listed = Stand.PumpUntil(() => cards().Count == 2);
            // Each card's first child is its title; the expected order is newest first, Sales
            // before Finance.
            var titles = cards().Select(c => c.Controls[0].Text).ToList();
            // OnClick is protected, so the click on the first card is raised by reflection.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cards()[0], new object[] { EventArgs.Empty });
            // Marking the Sales card read drops the seeded user's count from 2 to 1 on the server
            // and in NotificationService.
            bool oneRead = Stand.PumpUntil(() => unread(Servers.BackendServer.SeedEmail) == 1 && NotificationService.CurrentNotifications.Count == 1, 10);
            demoForm.Close();

            // Switches the session to bob locally, without a server login.
            CaptainSession.Login(new LoginResponseDto { Email = "bob@captain.local", TenantId = "demo" });
            var bobForm = open();
            // Bob still has 2 unread, so marking the seeded user's card touched only that user's
            // notification.
            bool bobListed = Stand.PumpUntil(() => cards().Count == 2 && unread("bob@captain.local") == 2);
            ((Button)typeof(NotificationForm).GetField("btnClearAll", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bobForm)).PerformClick();
            bool allRead = Stand.PumpUntil(() => cards().Count == 0 && unread("bob@captain.local") == 0, 10);
            bobForm.Close();

            Assert.True(listed);
            Assert.Equal(new[] { "Added to group Sales", "Added to group Finance" }, titles);
            Assert.True(oneRead);
            Assert.True(bobListed);
            Assert.True(allRead);
            // Still 1 after bob's Mark All Read, so it marked only bob's notifications.
            Assert.Equal(1, unread(Servers.BackendServer.SeedEmail));
        }
    }
}
