/*
 * Code-behind for the renderer view. Once the control has loaded, it passes itself to its
 * RendererViewModel's Loaded, and a DataContext of any other type is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using MelteNix.ViewModels;

namespace MelteNix.Views
{
    /// <summary>
    /// Interaction logic for RendererView.xaml
    /// </summary>
    public partial class RendererView : UserControl
    {
        public RendererView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as RendererViewModel)?.Loaded(this);
        }
    }
}
