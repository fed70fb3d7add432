/*
 * Code-behind for the user management control; it binds a new UserManagementViewModel as
 * DataContext, and Initialize hands over the client, which starts the user load.
 */
using Captain_EPM_Addin.Core;
using System.Windows.Controls;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public partial class UserManagementView : UserControl
    {
        private UserManagementViewModel _viewModel;

        public UserManagementView()
        {
            InitializeComponent();
            _viewModel = new UserManagementViewModel();
            this.DataContext = _viewModel;
        }

        public void Initialize(EpmClient client)
        {
            _viewModel.Initialize(client);
        }
    }
}
