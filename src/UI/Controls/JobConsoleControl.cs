/*
 * Shows a grid of job definitions from a Hyperion Planning REST API and starts the selected job. A
 * scan first finds the application name and keeps it in _appName. It then asks for definitions
 * once per job type and adds a row for each definition that has a name. A run reads the selected
 * row's name and its hidden raw type, posts them to the application's jobs endpoint, and shows the
 * job ID or the error details. Every control change goes through SafeUpdate, and the run builds
 * its URL from the _appName that a scan stored.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.UI.Controls
{
    /// <summary>
    /// Self-contained job console: it builds all its controls in code in SetupUI and talks to the
    /// service only through the EpmClient it receives.
    /// </summary>
    public class JobConsoleControl : UserControl
    {
        private DataGridView gridJobs;
        private ModernButton btnRefresh;
        private ModernButton btnRun;
        private Label lblInfo;
        /// <summary>
        /// Used for both the definition GETs and the job POST.
        /// </summary>
        private EpmClient _client;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Stays empty until LoadAllDefinitions stores the detected name, and RunSelectedJob puts
        /// it straight into the jobs URL.
        /// </summary>
        private string _appName = "";

        /// <summary>
        /// SetupUI runs after InitializeComponent and before the theme, so the theme call reaches
        /// the child controls it created.
        /// </summary>
        public JobConsoleControl(EpmClient client)
        {
            InitializeComponent();
            _client = client;
            SetupUI();
            // Aplicar tema oscuro
            Captain_EPM_Addin.UI.Controls.ThemeManager.ApplyDarkTheme(this);
        }

        /// <summary>
        /// Returns the cached name without a request once one is known; otherwise it reads the
        /// application list.
        /// </summary>
        private async Task<string> DetectAppName()
        {
            if (!string.IsNullOrEmpty(_appName)) return _appName;
            var json = await _client.GetAsync("/HyperionPlanning/rest/v3/applications");
            var obj = JObject.Parse(json);
            // Takes the name of the first entry in the "items" array of the applications response.
            return (string)obj["items"][0]["name"];
        }

        // --- LÓGICA DE DESCUBRIMIENTO: Escanear múltiples tipos ---
        public async Task LoadAllDefinitions()
        {
            // The Scan button stays disabled with a "Scanning..." caption until the finally block
            // restores it, and old rows are cleared before new results arrive.
            SafeUpdate(() => {
                btnRefresh.Enabled = false;
                btnRefresh.Text = "Scanning...";
                gridJobs.Rows.Clear();
            });

            try
            {
                // A failure here skips every type query and goes to the outer catch, which shows a
                // "General error" message.
                _appName = await DetectAppName();

                // Lista de tipos de job que queremos buscar
                string[] jobTypes = { "RULES", "CUBE_REFRESH", "IMPORT_DATA", "EXPORT_DATA", "SMART_PUSH" };

                // Each type is a separate request, and the inner empty catch swallows any failure
                // for that type, so the remaining types still load.
                foreach (var type in jobTypes)
                {
                    // Pedimos una lista por cada tipo usando el parámetro ?jobType=
                    string url = $"/HyperionPlanning/rest/v3/applications/{_appName}/jobdefinitions?jobType={type}";

                    try
                    {
                        var json = await _client.GetAsync(url);
                        var data = JObject.Parse(json);
                        var items = data["items"];

                        if (items != null)
                        {
                            // All rows of one response are added in a single marshaled call rather
                            // than one per row.
                            SafeUpdate(() => {
                                foreach (var item in items)
                                {
                                    string name = (string)item["jobName"];
                                    string jType = (string)item["jobType"];

                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        // The same type string goes into the visible column 1 and
                                        // the hidden column 2; RunSelectedJob reads column 2 when
                                        // it builds the payload.
                                        int row = gridJobs.Rows.Add(name, jType, jType);

                                        // Pintar colores según el tipo
                                        if (jType == "RULES")
                                            gridJobs.Rows[row].Cells[1].Style.ForeColor = ThemeManager.Dark.Accent;
                                        else if (jType == "CUBE_REFRESH")
                                            gridJobs.Rows[row].Cells[1].Style.ForeColor = Color.FromArgb(192, 132, 252);  // Violeta claro
                                        else
                                            gridJobs.Rows[row].Cells[1].Style.ForeColor = ThemeManager.Dark.TextMuted;
                                    }
                                }
                            });
                        }
                    }
                    catch
                    {
                        // Si falla un tipo (ej. no hay SmartPush), ignoramos y seguimos con el siguiente
                    }
                }

                // The count covers rows from every type that loaded, because the grid was cleared
                // only once at the start.
                SafeUpdate(() => {
                    lblInfo.Text = $"Catalog updated: {gridJobs.Rows.Count} jobs.";
                });
            }
            catch (Exception ex)
            {
                SafeUpdate(() => MessageBox.Show("General error: " + ex.Message));
            }
            finally
            {
                // Runs after success or failure, so the button always returns to "Scan Jobs".
                SafeUpdate(() => {
                    btnRefresh.Enabled = true;
                    btnRefresh.Text = "Scan Jobs";
                });
            }
        }

        public async Task RunSelectedJob()
        {
            // With no row selected nothing happens, so no confirmation and no request.
            if (gridJobs.SelectedRows.Count == 0) return;

            // Cell 0 holds the job name and cell 2 the hidden raw type written during the scan.
            string jobName = gridJobs.SelectedRows[0].Cells[0].Value.ToString();
            // Recuperamos el tipo real de la fila (columna oculta o celda 2)
            string jobType = gridJobs.SelectedRows[0].Cells[2].Value.ToString();

            // Answering No returns before any button or label changes.
            if (MessageBox.Show($"Run '{jobName}'?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) return;

            // The label turns orange while the request is pending; the result branch below
            // recolors it green or red.
            SafeUpdate(() => {
                btnRun.Enabled = false;
                btnRun.Text = "Running...";
                lblInfo.Text = "Sending request...";
                lblInfo.BackColor = Color.FromArgb(66, 32, 6);     // Fondo naranja oscuro
                lblInfo.ForeColor = Color.FromArgb(254, 215, 170); // Texto naranja claro
            });

            try
            {
                var payload = new JObject();
                payload["jobType"] = jobType; // Usamos el tipo correcto
                payload["jobName"] = jobName;

                string url = $"/HyperionPlanning/rest/v3/applications/{_appName}/jobs";

                // For example, selecting a RULES job named Calc sends
                // {"jobType":"RULES","jobName":"Calc"} as UTF-8 JSON.
                var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                var response = await _client.PostAsync(url, content);
                string responseText = await response.Content.ReadAsStringAsync();

                // The response text is read before this call, so this block only updates controls
                // and parses strings.
                SafeUpdate(() => {
                    if (response.IsSuccessStatusCode)
                    {
                        var result = JObject.Parse(responseText);
                        string jobId = (string)result["jobId"];
                        string status = (string)result["status"];

                        lblInfo.Text = $"Job ID: {jobId}";
                        lblInfo.BackColor = Color.FromArgb(6, 78, 59);      // Fondo verde oscuro
                        lblInfo.ForeColor = Color.FromArgb(209, 250, 229); // Texto verde claro
                        MessageBox.Show($"Job started!\n\nID: {jobId}", "Success");
                    }
                    else
                    {
                        lblInfo.Text = "Error";
                        lblInfo.BackColor = Color.FromArgb(69, 10, 10);    // Fondo rojo oscuro
                        lblInfo.ForeColor = Color.FromArgb(254, 202, 202); // Texto rojo claro
                        string cleanError = responseText;
                        // Uses the "details" field when the error body is JSON that contains one;
                        // if parsing fails or the field is missing, the raw response text is
                        // shown.
                        try { cleanError = JObject.Parse(responseText)["details"]?.ToString() ?? responseText; } catch { }

                        // Error text that mentions "runtime prompt" gets a validation message
                        // about missing parameters instead of the generic error dialog.
                        if (cleanError.Contains("runtime prompt"))
                            MessageBox.Show($"Missing parameters (RTPs).\n\n{cleanError}", "Validation");
                        else
                            MessageBox.Show($"Oracle Error:\n{cleanError}", "Error");
                    }
                });
            }
            catch (Exception ex)
            {
                SafeUpdate(() => MessageBox.Show("Local error: " + ex.Message));
            }
            finally
            {
                SafeUpdate(() => {
                    btnRun.Enabled = true;
                    btnRun.Text = "Run";
                });
            }
        }

        private void SafeUpdate(Action action)
        {
            // From another thread, Invoke runs the action on the control's UI thread and waits for
            // it to finish; on the UI thread the action runs directly.
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }

        private void SetupUI()
        {
            // Removes any controls already present before the layout is rebuilt.
            this.Controls.Clear();
            this.BackColor = ThemeManager.Dark.Background;
            this.ForeColor = ThemeManager.Dark.TextPrimary;

            lblInfo = new Label
            {
                Text = "Ready",
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextMuted,
                Padding = new Padding(10, 0, 0, 0)
            };

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = ThemeManager.Dark.Background, Padding = new Padding(10) };

            btnRefresh = new ModernButton
            {
                Text = "Scan Jobs",
                Width = 120,
                Height = 32,
                Left = 10,
                Top = 10,
                Style = ModernButton.ButtonStyle.Primary,
                IconText = "🔄"
            };
            btnRun = new ModernButton
            {
                Text = "Run Selected",
                Width = 120,
                Height = 32,
                Left = 140,
                Top = 10,
                Style = ModernButton.ButtonStyle.Success,
                IconText = "▶️"
            };

            // The handlers are async lambdas, so each click awaits its method without blocking the
            // UI thread.
            btnRefresh.Click += async (s, e) => await LoadAllDefinitions();
            btnRun.Click += async (s, e) => await RunSelectedJob();

            pnlTop.Controls.Add(btnRefresh);
            pnlTop.Controls.Add(btnRun);

            gridJobs = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = ThemeManager.Dark.Surface
            };

            gridJobs.Columns.Add("JobName", "Job Name");
            gridJobs.Columns.Add("Type", "Type"); // Para ver si es Rule o Cube
            gridJobs.Columns.Add("ApiType", "API Type"); // Oculta con el tipo crudo para la API
            // The column is hidden but its cells still hold values, so RunSelectedJob can read the
            // raw type from Cells[2].
            gridJobs.Columns[2].Visible = false;
            gridJobs.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // Estilizar DataGridView de Jobs
            Captain_EPM_Addin.UI.Controls.ThemeManager.StyleDarkDataGridView(gridJobs);

            // Docking handles the last-added control first, so lblInfo sits at the very top,
            // pnlTop below it, and the grid fills what is left.
            this.Controls.Add(gridJobs);
            this.Controls.Add(pnlTop);
            this.Controls.Add(lblInfo);
        }

        /// <summary>
        /// Disposes the components container; base.Dispose then disposes the child controls.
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
        /// Creates the container that Dispose releases and turns on font-based scaling before
        /// SetupUI adds any controls.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
