/*
 * Code-behind for SubVarView; it binds a new SubVarViewModel as DataContext and passes the client
 * and application name to it through Initialize.
 */
using Captain_EPM_Addin.Core;
using System.Windows.Controls;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public partial class SubVarView : UserControl
    {
        private SubVarViewModel _viewModel;

        public SubVarView()
        {
            InitializeComponent();
            _viewModel = new SubVarViewModel();
            this.DataContext = _viewModel;
        }

        public void Initialize(EpmClient client, string appName)
        {
            _viewModel.Initialize(client, appName);
        }
    }
}
