// Stand-in for Prism's MVVM base classes (Prism.Mvvm.BindableBase, ErrorsContainer), with the
// members MelteNix calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs from the current one.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Validation errors kept per property; a change calls back with the property's name.
    /// </summary>
    public class ErrorsContainer<T>
    {
        private readonly Dictionary<string, List<T>> _errors = new();
        private readonly Action<string> _raiseErrorsChanged;

        public ErrorsContainer(Action<string> raiseErrorsChanged) => _raiseErrorsChanged = raiseErrorsChanged;

        public bool HasErrors => _errors.Count != 0;

        public IEnumerable<T> GetErrors(string? propertyName)
            => string.IsNullOrEmpty(propertyName) ? _errors.Values.SelectMany(e => e).ToList()
                : _errors.TryGetValue(propertyName, out var errors) ? errors : Enumerable.Empty<T>();

        public void SetErrors(string? propertyName, IEnumerable<T>? newErrors)
        {
            propertyName ??= string.Empty;
            var list = newErrors?.ToList() ?? new List<T>();
            var changed = _errors.ContainsKey(propertyName) || list.Count != 0;
            if (list.Count == 0)
                _errors.Remove(propertyName);
            else
                _errors[propertyName] = list;

            if (changed)
                _raiseErrorsChanged(propertyName);
        }
    }
}
