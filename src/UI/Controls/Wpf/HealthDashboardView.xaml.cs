/*
 * Code-behind for the health dashboard control. It creates its view model and makes it the binding
 * source. Initialize passes the client on to that view model, and the refresh button click goes to
 * the view model's RefreshCommand, which runs only when it reports it can execute.
 */
using Captain_EPM_Addin.Core;
using System.Windows;
using System.Windows.Controls;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public partial class HealthDashboardView : UserControl
    {
        private HealthDashboardViewModel _viewModel;

        public HealthDashboardView()
        {
            InitializeComponent();
            _viewModel = new HealthDashboardViewModel();
            this.DataContext = _viewModel;
        }

        public void Initialize(EpmClient client)
        {
            _viewModel.Initialize(client);
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel.RefreshCommand.CanExecute(null))
                _viewModel.RefreshCommand.Execute(null);
        }
    }
}
