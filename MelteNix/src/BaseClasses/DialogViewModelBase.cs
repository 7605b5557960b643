/*
 * Backs a WPF dialog window with OK and Cancel commands that close the window given to the
 * constructor, record whether the user confirmed, and then call the optional FinishInteraction
 * callback. Whether each command is available comes from CanClose, CanEscape, IsOk and the
 * inherited validation state. The class listens to its own PropertyChanged, so a change to any of
 * the first three re-raises CanExecuteChanged on both commands. Ok and Cancel are virtual, so a
 * derived dialog can extend them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using LanviTia.WpfHelpers.Data.Commands;

namespace MelteNix.BaseClasses
{
    internal class DialogViewModelBase : ViewModelBase
    {
        private readonly Window _dialog;
        private DebouncedDelegateCommand _cancelCommand;
        private string _cancelText;
        private bool _canClose;
        private bool _canEscape;
        private bool _isOk;
        private DebouncedDelegateCommand<object> _okCommand;
        private string _okText;
        private string _title;

        public DialogViewModelBase(Window dialog)
        {
            _dialog = dialog;
            _okCommand = new DebouncedDelegateCommand<object>(Ok, CanOk);
            _cancelCommand = new DebouncedDelegateCommand(Cancel, CanCancel);
            // The handler is attached before the defaults below are set, so each of those
            // assignments already triggers UpdateCommands. The commands are created just above, so
            // they exist when that happens.
            PropertyChanged += OnPropertyChanged;

            CanClose = true;
            CanEscape = true;
            IsOk = true;
            CancelText = "Cancel";
            OkText = "OK";
        }

        public DebouncedDelegateCommand CancelCommand
        {
            get => _cancelCommand;
            set => SetProperty(ref _cancelCommand, value);
        }

        public string CancelText
        {
            get => _cancelText;
            set => SetProperty(ref _cancelText, value);
        }

        public bool CanClose
        {
            get => _canClose;
            set => SetProperty(ref _canClose, value);
        }

        public bool CanEscape
        {
            get => _canEscape;
            set => SetProperty(ref _canEscape, value);
        }

        /// <summary>
        /// Ok sets this to true and Cancel sets it to false, so a caller can read it after the
        /// dialog closes to learn which button ended it.
        /// </summary>
        public bool Confirmed { get; set; }

        public Action FinishInteraction { get; set; }

        public bool IsOk
        {
            get => _isOk;
            set => SetProperty(ref _isOk, value);
        }

        public DebouncedDelegateCommand<object> OkCommand
        {
            get => _okCommand;
            set => SetProperty(ref _okCommand, value);
        }

        public string OkText
        {
            get => _okText;
            set => SetProperty(ref _okText, value);
        }

        /// <summary>
        /// Holds the command parameter that was passed to OkCommand. Cancel leaves it unchanged.
        /// </summary>
        public object Parameter { get; set; }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Cancel is available only when both closing and escaping are allowed. With CanEscape
        /// false, Cancel stays disabled even if CanClose is true.
        /// </summary>
        private bool CanCancel()
        {
            return CanClose && CanEscape;
        }

        protected virtual void Cancel()
        {
            Confirmed = false;

            _dialog.Close();

            FinishInteraction?.Invoke();
        }

        /// <summary>
        /// OK requires IsOk, CanClose and no validation errors. Only changes to CanClose, CanEscape
        /// and IsOk make OnPropertyChanged refresh this check.
        /// </summary>
        private bool CanOk(object obj)
        {
            return IsOk && CanClose && IsValid;
        }

        protected virtual void Ok(object obj)
        {
            Confirmed = true;

            Parameter = obj;

            // Confirmed and Parameter are assigned before Close, so they already hold the outcome
            // by the time the window closes and FinishInteraction runs.
            _dialog.Close();

            FinishInteraction?.Invoke();
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "CanClose" || args.PropertyName == "CanEscape")
            {
                // CurrentDispatcher belongs to the thread raising PropertyChanged. If that
                // dispatcher has access, the commands refresh at once; otherwise the refresh runs
                // synchronously through Invoke at DataBind priority.
                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

                if (dispatcher.CheckAccess())
                {
                    UpdateCommands();
                }
                else
                {
                    dispatcher.Invoke(UpdateCommands, System.Windows.Threading.DispatcherPriority.DataBind);
                }

                return;
            }

            if (args.PropertyName == "IsOk")
            {
                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

                if (dispatcher.CheckAccess())
                {
                    UpdateCommands();
                }
                else
                {
                    dispatcher.Invoke(UpdateCommands, System.Windows.Threading.DispatcherPriority.DataBind);
                }
            }
        }

        /// <summary>
        /// Both commands are refreshed together because CanClose feeds into both CanOk and
        /// CanCancel.
        /// </summary>
        private void UpdateCommands()
        {
            _okCommand.RaiseCanExecuteChanged();
            _cancelCommand.RaiseCanExecuteChanged();
        }
    }
}
