// Stand-in for MahApps.Metro's styled window (MahApps.Metro.Controls.MetroWindow): a plain WPF
// window, without the Metro look.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
