/*
 * Main window code-behind that hands its lifecycle to MainWindowViewModel. On load it passes the
 * window to the view model. On closing it lets the view model's CloseCommand decide unless
 * AllowClose is already set. It also brings itself to the front when an ActivateMainWindowEvent is
 * published, and opens hyperlinks in the default browser.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using MelteNix.PubSubEvents;
using MelteNix.ViewModels;
using LanviTia.WpfHelpers.Helpers;
using MelteNix.Logging;
using Prism.Events;
using Prism.Ioc;
using MahApps.Metro.Controls;

namespace MelteNix.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private readonly IEventAggregator _eventAggregator;

        public MainWindow()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Closing += OnWindowClosing;

            // The constructor takes no parameters, so the event aggregator comes from Prism's
            // global container locator.
            _eventAggregator = ContainerLocator.Current.Resolve<IEventAggregator>();
            // Delivery on the UI thread is required because Activate must run on the window's
            // dispatcher thread.
            _eventAggregator.GetEvent<ActivateMainWindowEvent>().Subscribe(MainWindowActivate, ThreadOption.UIThread);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute is set so the URL opens in the default browser; on .NET Core it
            // defaults to false and starting a URL would fail.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                              {
                                  UseShellExecute = true
                              });
            // Marking the event handled stops the hyperlink from also trying to navigate inside
            // the window.
            e.Handled = true;
        }

        private void MainWindowActivate()
        {
            Activate();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as MainWindowViewModel;
            viewModel?.Loaded(this);
        }

        /// <summary>
        /// If the view model has set AllowClose, or the DataContext is not a MainWindowViewModel,
        /// the close goes ahead. Otherwise CloseCommand receives the CancelEventArgs, so it can
        /// cancel the close.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (viewModel.AllowClose)
                {
                    return;
                }
                viewModel.CloseCommand.Execute(e);
            }
        }

    }
}
