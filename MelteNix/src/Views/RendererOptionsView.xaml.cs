/*
 * Renderer options window that relays user input to RendererOptionsViewModel. On load it switches
 * to the Polo tab when the view model asks for it. It forwards on-screen joystick moves to the
 * view model. When a PoolSetupCornerFocusedEvent is published, it moves keyboard focus to the
 * joystick for the side set in the renderer's settings. Closing with unconfirmed changes asks the
 * user before they are discarded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using JoystickControl;
using Prism.Events;
using MahApps.Metro.Controls;
using MelteNix.PubSubEvents;
using MelteNix.ViewModels;
using Prism.Ioc;

namespace MelteNix.Views
{
    /// <summary>
    /// Interaction logic for RendererOptionsView.xaml
    /// </summary>
    public partial class RendererOptionsView : MetroWindow
    {
        private readonly IEventAggregator _eventAggregator;

        public RendererOptionsView(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            InitializeComponent();

            Loaded += OnLoaded;

            // UI-thread delivery is needed because Keyboard.Focus must run on the window's
            // dispatcher thread.
            _eventAggregator.GetEvent<PoolSetupCornerFocusedEvent>().Subscribe(PoolSetupCornerFocused, ThreadOption.UIThread);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is RendererOptionsViewModel viewModel && viewModel.ShowPoloOptions)
            {
                // The tab control element itself is handed to the view model, which selects it.
                viewModel.SelectedTab = PoloOptions;
            }
        }

        private void AdjustPoolView_OnClosing(object sender, CancelEventArgs e)
        {
            // The prompt appears only when changes exist and were not confirmed. A confirmed or
            // unchanged window closes without asking.
            if (DataContext is RendererOptionsViewModel viewModel && !viewModel.Confirmed && viewModel.AnyChanges)
            {
                if (MessageBox.Show("Are you sure you want to discard changes?", "Discard Changes",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Yes discards the changes and lets the window close; No sets Cancel and keeps
                    // the window open with its edits.
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void OnScreenJoystick_OnMoved(OnScreenJoystick sender, VirtualJoystickEventArgs args)
        {
            if (DataContext is RendererOptionsViewModel viewModel)
            {
                viewModel.OnScreenJoystick_OnMoved(sender, args);
            }
        }

        private void PoolSetupCornerFocused()
        {
            if (DataContext is RendererOptionsViewModel viewModel)
            {
                // When FromRightSide is true the right joystick gets focus, otherwise the left
                // one.
                Keyboard.Focus(viewModel.Renderer.Settings.FromRightSide ? RightJoystick : LeftJoystick);
            }
        }
    }
}
