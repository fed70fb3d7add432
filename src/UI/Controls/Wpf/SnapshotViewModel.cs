/*
 * Backs a WPF panel that lists, filters, downloads, uploads and deletes LCM snapshot zip files
 * through an EpmClient, and lists and restores OCI backups. Initialize stores the client and
 * starts a snapshot load, and all later work runs through the commands built in the constructor.
 * Each operation returns early while no client is set. Snapshot loads fill a private master list,
 * and FilterSnapshots derives the bound Snapshots collection from that list and SearchQuery. Once
 * past its checks and dialogs, each operation sets IsBusy and StatusMessage, catches its own
 * exceptions into StatusMessage, and clears IsBusy in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Captain_EPM_Addin.Core;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public class SnapshotViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Initialize receives a client; every work method checks it and does nothing
        /// while it is null.
        /// </summary>
        private EpmClient _client;
        private ObservableCollection<SnapshotItem> _snapshots;
        private SnapshotItem _selectedSnapshot;
        private bool _isBusy;
        private string _statusMessage;
        private string _searchQuery;
        /// <summary>
        /// Unfiltered result of the last successful load; Snapshots is rebuilt from this list, so
        /// filtering never needs another server call.
        /// </summary>
        private List<SnapshotItem> _allSnapshots;
        private ObservableCollection<OciBackupItem> _ociBackups;
        private OciBackupItem _selectedOciBackup;

        public ObservableCollection<SnapshotItem> Snapshots
        {
            get => _snapshots;
            set { _snapshots = value; OnPropertyChanged(nameof(Snapshots)); }
        }

        public SnapshotItem SelectedSnapshot
        {
            get => _selectedSnapshot;
            // Forces a requery so the Download and Delete commands, which depend on a selection,
            // re-evaluate their enabled state at once.
            set { _selectedSnapshot = value; OnPropertyChanged(nameof(SelectedSnapshot)); CommandManager.InvalidateRequerySuggested(); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        // Commands
        public ICommand RefreshCommand { get; }
        public ICommand DownloadCommand { get; }
        public ICommand UploadCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshOciBackupsCommand { get; }
        public ICommand RestoreOciBackupCommand { get; }

        public string SearchQuery
        {
            get => _searchQuery;
            // Each change refilters at once from the cached list, with no server call.
            set { _searchQuery = value; OnPropertyChanged(nameof(SearchQuery)); FilterSnapshots(); }
        }

        public ObservableCollection<OciBackupItem> OciBackups
        {
            get => _ociBackups;
            set { _ociBackups = value; OnPropertyChanged(nameof(OciBackups)); }
        }

        public OciBackupItem SelectedOciBackup
        {
            get => _selectedOciBackup;
            // Forces a requery so the Restore command rechecks that a backup is selected.
            set { _selectedOciBackup = value; OnPropertyChanged(nameof(SelectedOciBackup)); CommandManager.InvalidateRequerySuggested(); }
        }

        public SnapshotViewModel()
        {
            Snapshots = new ObservableCollection<SnapshotItem>();
            _allSnapshots = new List<SnapshotItem>();
            OciBackups = new ObservableCollection<OciBackupItem>();

            // Each lambda awaits its work method, and those methods catch their own errors into
            // StatusMessage; commands that need a selection also pass a check for it.
            RefreshCommand = new RelayCommand(async _ => await LoadSnapshots());
            DownloadCommand = new RelayCommand(async _ => await DownloadSnapshot(), _ => SelectedSnapshot != null);
            UploadCommand = new RelayCommand(async _ => await UploadSnapshot());
            DeleteCommand = new RelayCommand(async _ => await DeleteSnapshot(), _ => SelectedSnapshot != null);
            RefreshOciBackupsCommand = new RelayCommand(async _ => await LoadOciBackups());
            RestoreOciBackupCommand = new RelayCommand(async _ => await RestoreOciBackup(), _ => SelectedOciBackup != null);
        }

        public void Initialize(EpmClient client)
        {
            _client = client;
            if (_client != null)
            {
                // Not awaited, so Initialize returns while the load is still running; OCI backups
                // are not loaded here and appear only after RefreshOciBackupsCommand runs.
                LoadSnapshots();
            }
        }

        private async Task LoadSnapshots()
        {
            if (_client == null) return;
            IsBusy = true;
            StatusMessage = "Loading snapshots...";

            try
            {
                var json = await _client.ListFilesAsync();
                // If the list call or the parse throws, control jumps to the catch before
                // _allSnapshots is cleared, so the previous list stays shown next to the error.
                var root = JObject.Parse(json);
                // A missing or non-array items entry gives null and is treated as an empty
                // listing, which yields a count of 0.
                var items = root["items"] as JArray;

                _allSnapshots.Clear();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var name = item["name"]?.ToString();
                        var type = item["type"]?.ToString();
                        
                        // Filter: Only show .zip files and type == LCM, and no paths
                        if (!string.IsNullOrEmpty(name) && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && 
                            type == "LCM" &&
                            !name.Contains("/") && !name.Contains("\\"))
                        {
                            long size = 0;
                            // A missing or non-numeric size stays 0 and is later shown as -.
                            if (long.TryParse(item["size"]?.ToString(), out long s)) size = s;
                            
                            // The first key found among time, lastModifiedTime and
                            // lastmodifiedtime is used; if none is present the column shows -.
                            var lastModStr = item["time"]?.ToString() ?? item["lastModifiedTime"]?.ToString() ?? item["lastmodifiedtime"]?.ToString();
                            
                            if (!string.IsNullOrEmpty(lastModStr))
                            {
                                // Try to parse as long (epoch ms or sec)
                                if (long.TryParse(lastModStr, out long epoch))
                                {
                                    // Example: 1700000000 is below 10000000000 and is read as
                                    // seconds, while 1700000000000 is read as milliseconds; either
                                    // result is formatted with the current culture's short date
                                    // and time pattern.
                                    try 
                                    {
                                        // Milliseconds, or seconds when the value has ten digits or fewer
                                        var date = (epoch < 10000000000L ? DateTimeOffset.FromUnixTimeSeconds(epoch) : DateTimeOffset.FromUnixTimeMilliseconds(epoch)).LocalDateTime;
                                        lastModStr = date.ToString("g");
                                    }
                                    catch (ArgumentOutOfRangeException)
                                    {
                                        // If the first conversion throws, a seconds conversion is
                                        // tried; if that also throws, lastModStr keeps the raw
                                        // number.
                                        try
                                        {
                                            // Fallback to Seconds
                                            var date = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
                                            lastModStr = date.ToString("g");
                                        }
                                        catch { /* ignore */ }
                                    }
                                }
                                else
                                {
                                    // Try parsing as DateTime string
                                    if (DateTime.TryParse(lastModStr.Replace(" UTC", "").Replace(" GMT", "").Replace("+00:00", "").Trim(), out DateTime dt))
                                    {
                                        // The zone markers are stripped before parsing, so the
                                        // parsed value carries no offset and is formatted as the
                                        // clock time written in the string; text that does not
                                        // parse is kept as received.
                                        lastModStr = dt.ToString("g"); // Local time
                                    }
                                }
                            }
                            
                            // Size and date are stored as display text, and a size of 0 shows as -
                            // just like a missing one.
                            _allSnapshots.Add(new SnapshotItem
                            {
                                Name = name,
                                Size = size > 0 ? FormatSize(size) : "-",
                                LastModified = lastModStr ?? "-"
                            });
                        }
                    }
                }

                // Reapplies the current SearchQuery so a refresh keeps the user's filter.
                FilterSnapshots();
                // The count covers all loaded snapshots, not only those that pass the filter.
                StatusMessage = $"Loaded {_allSnapshots.Count} snapshots.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void FilterSnapshots()
        {
            if (_allSnapshots == null) return;

            var filtered = _allSnapshots.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // Case-insensitive substring match: for example, bak matches Backup_Q1.zip. A
                // blank or whitespace-only query shows every snapshot.
                filtered = filtered.Where(s => s.Name.IndexOf(SearchQuery, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Replace the collection completely to force an immediate UI refresh
            Snapshots = new ObservableCollection<SnapshotItem>(filtered);
            OnPropertyChanged(nameof(Snapshots));
        }

        private async Task DownloadSnapshot()
        {
            if (SelectedSnapshot == null || _client == null) return;

            // Suggests the snapshot name as the file name; loaded names contain no / or \, so
            // GetFileName returns them unchanged.
            var saveDialog = new SaveFileDialog
            {
                FileName = Path.GetFileName(SelectedSnapshot.Name),
                Filter = "All Files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, and comparing it with true treats both false
            // (cancel) and null as no action.
            if (saveDialog.ShowDialog() == true)
            {
                IsBusy = true;
                StatusMessage = $"Downloading {SelectedSnapshot.Name}...";
                try
                {
                    var data = await _client.DownloadFileAsync(SelectedSnapshot.Name);
                    // Writes the downloaded bytes in one call, replacing any existing file at the
                    // chosen path.
                    System.IO.File.WriteAllBytes(saveDialog.FileName, data);
                    StatusMessage = "Download successful.";
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Download failed: {ex.Message}";
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        private async Task UploadSnapshot()
        {
            if (_client == null) return;

            var openDialog = new OpenFileDialog();
            if (openDialog.ShowDialog() == true)
            {
                IsBusy = true;
                StatusMessage = $"Uploading {System.IO.Path.GetFileName(openDialog.FileName)}...";
                try
                {
                    var bytes = System.IO.File.ReadAllBytes(openDialog.FileName);
                    // The upload uses the file name without its folder.
                    await _client.UploadFileAsync(System.IO.Path.GetFileName(openDialog.FileName), bytes);
                    StatusMessage = "Upload successful.";
                    // The reload writes its own StatusMessage, so afterwards the status shows the
                    // load count rather than the upload message; it also sets IsBusy false when it
                    // finishes.
                    await LoadSnapshots();
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Upload failed: {ex.Message}";
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        private async Task DeleteSnapshot()
        {
            if (SelectedSnapshot == null || _client == null) return;
            IsBusy = true;
            StatusMessage = $"Deleting {SelectedSnapshot.Name}...";
            try
            {
                await _client.DeleteFileAsync(SelectedSnapshot.Name);
                StatusMessage = "Delete successful.";
                // The reload rebuilds Snapshots from the server listing so the deleted file drops
                // out, and its status message replaces the delete message.
                await LoadSnapshots();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Delete failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }
        
        private async Task LoadOciBackups()
        {
            if (_client == null) return;
            IsBusy = true;
            StatusMessage = "Loading OCI Backups...";

            try
            {
                var rawBackups = await _client.ListOciBackupsAsync();
                // The list is cleared only after the call returns, so a failed call leaves the
                // previous backups displayed.
                OciBackups.Clear();
                foreach (var raw in rawBackups)
                {
                    string displayName = raw;
                    string date = "-";
                    
                    // Example: a/b/backup.tar gives date a and display name backup.tar, and middle
                    // segments are dropped; a name without a slash keeps date - and shows in full.
                    if (raw.Contains("/"))
                    {
                        string[] parts = raw.Split('/');
                        if (parts.Length >= 2)
                        {
                            date = parts[0];
                            displayName = parts[parts.Length - 1];
                        }
                    }
                    
                    // FullName keeps the unsplit string because restore sends it back to the
                    // client.
                    OciBackups.Add(new OciBackupItem
                    {
                        FullName = raw,
                        DisplayName = displayName,
                        BackupDate = date
                    });
                }
                StatusMessage = $"Loaded {OciBackups.Count} OCI Backups.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error loading OCI Backups: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RestoreOciBackup()
        {
            if (SelectedOciBackup == null || _client == null) return;
            
            // The default is Restored_ followed by the local time as yyyyMMdd_HHmmss, so restores
            // started in different seconds get distinct suggestions.
            string defaultName = $"Restored_{DateTime.Now:yyyyMMdd_HHmmss}";
            string newSnapshotName = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter a name for the restored snapshot:", 
                "Restore OCI Backup", 
                defaultName);
                
            // InputBox returns an empty string on cancel, so both cancel and a blank entry abort
            // before any state changes.
            if (string.IsNullOrWhiteSpace(newSnapshotName)) return;

            IsBusy = true;
            StatusMessage = $"Restoring {SelectedOciBackup.DisplayName}...";

            try
            {
                long jobId = await _client.RestoreOciBackupAsync(SelectedOciBackup.FullName, newSnapshotName);
                // The returned job ID selects the message by sign: positive, zero or negative. No
                // branch reloads the snapshot list, so the user is asked to refresh.
                if (jobId > 0)
                {
                    StatusMessage = $"Restore job started (Job ID: {jobId}). Refresh Snapshots to see restored file.";
                }
                else if (jobId == 0)
                {
                    StatusMessage = "Restore completed successfully. Refresh Snapshots to see restored file.";
                }
                else
                {
                    StatusMessage = $"Restore job submitted. Refresh Snapshots to see restored file.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Restore failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached, then drops trailing
        /// zeros with 0.##. For example, 1536 gives 1.5 KB and 5242880 gives 5 MB, while 2^50 stays
        /// in TB as 1024 TB.
        /// </summary>
        private string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        #pragma warning disable CS0067
        public event PropertyChangedEventHandler PropertyChanged;
        #pragma warning restore CS0067
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Display row for one snapshot; Size and LastModified hold text already formatted by the
    /// loader, with - for unknown values.
    /// </summary>
    public class SnapshotItem
    {
        public string Name { get; set; }
        public string Size { get; set; }
        public string LastModified { get; set; }
    }

    /// <summary>
    /// Display row for one OCI backup; FullName is the raw identifier used for restore, while
    /// DisplayName and BackupDate come from splitting it on /.
    /// </summary>
    public class OciBackupItem
    {
        public string FullName { get; set; }
        public string DisplayName { get; set; }
        public string BackupDate { get; set; }
    }
}
