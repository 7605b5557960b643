using System.Windows.Controls;

namespace MelteNix.Views
{
    /// <summary>
    /// Interaction logic for NetworkInfoView
    /// </summary>
    public partial class NetworkInfoView : UserControl
    {
        public NetworkInfoView()
        {
            // The view has no code-behind logic beyond loading its XAML.
            InitializeComponent();
        }
    }
}
