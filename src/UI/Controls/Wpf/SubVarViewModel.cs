/*
 * Backs a WPF panel that lists an application's substitution variables, fetched from the Planning
 * REST endpoint through an EpmClient. Each variable is joined with a maintenance tag and
 * last-modified time from SubVarMetadataService, keyed by application, plan type and name. Loads
 * fill a private master list, and FilterVariables rebuilds the bound Variables collection from it
 * using SearchQuery and ShowTaggedOnly. Toggling the tag and saving a value both write back to the
 * metadata service, and a successful save also stamps the item's LastModified so its overdue flag
 * updates.
 */
using Captain_EPM_Addin.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public class SubVarItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string PlanType { get; set; }
        private string _value;
        public string Value
        {
            get => _value;
            set { _value = value; OnPropertyChanged(nameof(Value)); }
        }
        private string _maintenanceTag;
        public string MaintenanceTag
        {
            get => _maintenanceTag;
            // IsMaintenanceOverdue depends on both the tag and LastModified, so both setters raise
            // a change for it.
            set { _maintenanceTag = value; OnPropertyChanged(nameof(MaintenanceTag)); OnPropertyChanged(nameof(IsMaintenanceOverdue)); }
        }
        private DateTime? _lastModified;
        public DateTime? LastModified
        {
            get => _lastModified;
            set { _lastModified = value; OnPropertyChanged(nameof(LastModified)); OnPropertyChanged(nameof(LastModifiedDisplay)); OnPropertyChanged(nameof(IsMaintenanceOverdue)); }
        }

        public bool IsMaintenanceOverdue
        {
            get
            {
                // Only the Monthly tag is tracked. A Monthly variable with no recorded change is
                // overdue; otherwise it is overdue when its last change falls in a different
                // calendar month or year than now, so the same month one year earlier still
                // counts.
                if (MaintenanceTag != "Monthly") return false;
                if (LastModified == null) return true;
                return LastModified.Value.Month != DateTime.Now.Month || LastModified.Value.Year != DateTime.Now.Year;
            }
        }

        /// <summary>
        /// Shows N/A when no modification time is known.
        /// </summary>
        public string LastModifiedDisplay => LastModified?.ToString("yyyy-MM-dd HH:mm") ?? "N/A";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class SubVarViewModel : INotifyPropertyChanged
    {
        private EpmClient _client;
        private string _appName;
        private SubVarMetadataService _metadataService;
        /// <summary>
        /// Unfiltered variables from the last successful load; Variables is rebuilt from this list
        /// on every filter change.
        /// </summary>
        private List<SubVarItem> _allVariables = new List<SubVarItem>();

        public ObservableCollection<SubVarItem> Variables { get; set; } = new ObservableCollection<SubVarItem>();
        public SubVarItem SelectedVariable { get; set; }

        private string _searchQuery;
        public string SearchQuery
        {
            get => _searchQuery;
            set { _searchQuery = value; OnPropertyChanged(nameof(SearchQuery)); FilterVariables(); }
        }

        private bool _showTaggedOnly;
        public bool ShowTaggedOnly
        {
            get => _showTaggedOnly;
            set { _showTaggedOnly = value; OnPropertyChanged(nameof(ShowTaggedOnly)); FilterVariables(); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }
        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public ICommand RefreshCommand { get; }
        public ICommand TagMaintenanceCommand { get; }
        public ICommand SaveValueCommand { get; }

        public SubVarViewModel()
        {
            _metadataService = new SubVarMetadataService();
            RefreshCommand = new RelayCommand(async _ => await LoadVariables());
            TagMaintenanceCommand = new RelayCommand(_ => TagSelected(), _ => SelectedVariable != null);
            // A parameter that is not a SubVarItem becomes null, and the save then falls back to
            // the selected variable.
            SaveValueCommand = new RelayCommand(async param => await SaveVariableValue(param as SubVarItem));
        }

        public void Initialize(EpmClient client, string appName)
        {
            _client = client;
            _appName = appName;
            // Not awaited, so Initialize returns while loading is still running.
            if (_client != null) LoadVariables();
        }

        private async Task LoadVariables()
        {
            IsBusy = true;
            StatusMessage = "Loading variables...";
            try
            {
                var url = $"/HyperionPlanning/rest/v3/applications/{_appName}/substitutionvariables";
                var json = await _client.GetAsync(url);
                var root = JObject.Parse(json);
                var items = root["items"] as JArray;

                _allVariables.Clear();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var name = item["name"]?.ToString();
                        var val = item["value"]?.ToString();
                        var planType = item["planType"]?.ToString();
                        // Metadata is looked up by application, plan type and name, so variables
                        // with the same name in different plan types keep separate tags.
                        var meta = _metadataService.GetMetadata(_appName, planType, name);
                        _allVariables.Add(new SubVarItem 
                        { 
                            Name = name, 
                            Value = val, 
                            PlanType = planType,
                            MaintenanceTag = meta.MaintenanceTag,
                            LastModified = meta.LastModified
                        });
                    }
                }
                // Reapplies the current search and tag filters to the fresh data.
                FilterVariables();
                StatusMessage = $"Loaded {_allVariables.Count} variables.";
            }
            catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
            finally { IsBusy = false; }
        }

        private void FilterVariables()
        {
            var filtered = _allVariables.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(SearchQuery))
                filtered = filtered.Where(v => v.Name.IndexOf(SearchQuery, StringComparison.OrdinalIgnoreCase) >= 0);
            // The filters combine: for example, the query cur with ShowTaggedOnly set keeps only
            // Monthly-tagged variables whose names contain cur in any case.
            if (ShowTaggedOnly)
                filtered = filtered.Where(v => v.MaintenanceTag == "Monthly");
            
            // Replace the collection completely to force an immediate UI refresh
            Variables = new ObservableCollection<SubVarItem>(filtered);
            OnPropertyChanged(nameof(Variables));
        }

        private void TagSelected()
        {
            if (SelectedVariable != null)
            {
                // Toggle: Monthly becomes empty, and any other value, including empty, becomes
                // Monthly.
                string newTag = SelectedVariable.MaintenanceTag == "Monthly" ? "" : "Monthly";
                SelectedVariable.MaintenanceTag = newTag;
                // The item is changed first so the row updates, then the new tag is persisted.
                _metadataService.UpdateTag(_appName, SelectedVariable.PlanType, SelectedVariable.Name, newTag);
            }
        }

        private async Task SaveVariableValue(SubVarItem item)
        {
            // Falls back to the selection when the command runs without an item.
            if (item == null) item = SelectedVariable;
            if (item == null) return;

            IsBusy = true;
            StatusMessage = "Saving variable " + item.Name + "...";
            try
            {
                if (await _client.SetSubstitutionVariableAsync(_appName, item.PlanType, item.Name, item.Value))
                {
                    // Setting LastModified to now clears IsMaintenanceOverdue for a Monthly
                    // variable, because month and year then match.
                    item.LastModified = DateTime.Now;
                    _metadataService.UpdateLastModified(_appName, item.PlanType, item.Name);
                    
                    StatusMessage = "Variable updated successfully.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Save Error: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

#pragma warning disable CS0067
        public event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore CS0067
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
