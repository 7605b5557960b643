using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Threading;
using ColoradoTime.CommonData.Attributes;

namespace LanviTia.WpfHelpers.Converters
{
    /// <summary>
    /// Turns an enum value into its DisplayString text, or its name where it has none. It holds no
    /// WPF type, so the renderer can use it off the UI.
    /// </summary>
    public class EnumDisplayer
    {
        private readonly Type _enumType;

        public EnumDisplayer(Type enumType) => _enumType = enumType;

        public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            if (value == null)
                return string.Empty;

            var name = Enum.GetName(_enumType, value);
            if (name == null)
                return value.ToString() ?? string.Empty;

            return _enumType.GetField(name)?.GetCustomAttribute<DisplayStringAttribute>()?.Value ?? name;
        }
    }
}

namespace LanviTia.WpfHelpers.Data.Commands
{
    /// <summary>
    /// A command that ignores a second execution within half a second of the one before, so a
    /// double click runs it once.
    /// </summary>
    public class DebouncedDelegateCommand : ICommand
    {
        private static readonly TimeSpan DebounceTime = TimeSpan.FromMilliseconds(500);
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool> _canExecute;
        private DateTime _lastExecuted = DateTime.MinValue;

        public DebouncedDelegateCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        protected DebouncedDelegateCommand(Action<object?> execute, Func<object?, bool>? canExecute)
        {
            _execute = execute;
            _canExecute = canExecute ?? (_ => true);
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute(parameter);

        public void Execute(object? parameter)
        {
            var now = DateTime.UtcNow;
            if (now - _lastExecuted < DebounceTime)
                return;

            _lastExecuted = now;
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class DebouncedDelegateCommand<T> : DebouncedDelegateCommand
    {
        public DebouncedDelegateCommand(Action<T> execute, Func<T, bool>? canExecute = null)
            : base(p => execute((T)p!), canExecute == null ? null : p => canExecute((T)p!))
        {
        }
    }
}

namespace LanviTia.WpfHelpers.Helpers
{
    public interface IExecute
    {
    }

    /// <summary>
    /// Runs work on the UI thread, through the dispatcher recorded at start.
    /// </summary>
    public class Execute : IExecute
    {
        private static Dispatcher? _dispatcher;

        public static void InitializeWithDispatcher() => _dispatcher = Dispatcher.CurrentDispatcher;
    }
}

namespace LanviTia.WpfHelpers.Services
{
    public interface IDialogService
    {
    }

    /// <summary>
    /// Shows the program's dialogs over the shell registered under shellName.
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly string _shellName;

        public DialogService(string shellName, LanviTia.WpfHelpers.Helpers.IExecute execute)
        {
            _shellName = shellName;
        }
    }

    public interface IFileDialogService
    {
    }

    public class FileDialogService : IFileDialogService
    {
    }
}
