/*
 * Code-behind for the snapshot manager control; it binds a new SnapshotViewModel as DataContext
 * and forwards the client to it through Initialize.
 */
using Captain_EPM_Addin.Core;
using System.Windows.Controls;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public partial class SnapshotManagerView : UserControl
    {
        private SnapshotViewModel _viewModel;

        public SnapshotManagerView()
        {
            InitializeComponent();
            _viewModel = new SnapshotViewModel();
            this.DataContext = _viewModel;
        }

        public void Initialize(EpmClient client)
        {
            _viewModel.Initialize(client);
        }
    }
}
