// Stand-in for Prism's commands (Prism.Commands.DelegateCommand), with the members MelteNix
// calls. ObservesProperty follows a property path such as () => Renderer.Settings.Sport and
// raises CanExecuteChanged when any object along it changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly List<PropertyPath> _observed = new();

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// CanExecuteChanged is raised at once on the caller's thread, even when ObservesProperty
        /// sees a change made on another thread, whereas Prism posts it to the synchronization
        /// context captured when the command was made.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public abstract bool CanExecute(object? parameter);

        public abstract void Execute(object? parameter);

        protected void Observe(LambdaExpression propertyExpression) => _observed.Add(new PropertyPath(propertyExpression, RaiseCanExecuteChanged));

        private sealed class PropertyPath
        {
            private readonly List<MemberExpression> _members = new();
            private readonly List<(INotifyPropertyChanged Owner, string Name)> _subscribed = new();
            private readonly Action _changed;
            private readonly object? _root;

            public PropertyPath(LambdaExpression expression, Action changed)
            {
                _changed = changed;
                var body = expression.Body;
                while (body is MemberExpression member)
                {
                    _members.Insert(0, member);
                    body = member.Expression;
                }

                _root = (body as ConstantExpression)?.Value;
                Subscribe();
            }

            private void Subscribe()
            {
                _subscribed.ForEach(s => s.Owner.PropertyChanged -= OnPropertyChanged);
                _subscribed.Clear();
                var owner = _root;
                foreach (var member in _members)
                {
                    if (owner == null)
                        break;
                    if (owner is INotifyPropertyChanged notifying)
                    {
                        notifying.PropertyChanged += OnPropertyChanged;
                        _subscribed.Add((notifying, member.Member.Name));
                    }

                    owner = member.Member is PropertyInfo property ? property.GetValue(owner) : ((FieldInfo)member.Member).GetValue(owner);
                }
            }

            private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.PropertyName) && !_subscribed.Contains(((INotifyPropertyChanged)sender!, e.PropertyName)))
                    return;

                Subscribe();
                _changed();
            }
        }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// A null canExecute makes the command always executable and a null execute is stored until
        /// Execute runs, whereas Prism's two-argument constructor throws ArgumentNullException for
        /// either.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute ?? (() => true);
        }

        public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
        {
            Observe(propertyExpression);
            return this;
        }

        public override bool CanExecute(object? parameter) => _canExecute();

        public override void Execute(object? parameter) => _execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute ?? (_ => true);
        }

        public override bool CanExecute(object? parameter) => _canExecute((T)parameter!);

        public override void Execute(object? parameter) => _execute((T)parameter!);
    }
}
