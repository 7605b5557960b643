using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ColoradoTime.CommonData.Attributes
{
    /// <summary>
    /// The text shown for an enum value in lists and stream names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DisplayStringAttribute : Attribute
    {
        public DisplayStringAttribute(string value) => Value = value;

        public string Value { get; }
    }

    /// <summary>
    /// Keeps an enum value out of display lists.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DisplayExclusionAttribute : Attribute
    {
    }
}

namespace LanviTia.CommonData.Enums
{
    public enum NameFormat
    {
        LastOnly,
        FirstOnly,
        LastFirst,
        FirstLast,
        InitialLast,
        FirstInitial,
        LastInitial
    }

    public enum NameCasing
    {
        Upper,
        Title,
        Mixed
    }
}

namespace LanviTia.CommonData.BaseClasses
{
    /// <summary>
    /// An observable collection that also passes on its items' own property changes, so a
    /// listener sees an edit inside an item as well as items coming and going.
    /// </summary>
    public class NotifyingObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? ItemPropertyChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            foreach (T item in e.OldItems ?? Array.Empty<T>())
                item.PropertyChanged -= OnItemPropertyChanged;
            foreach (T item in e.NewItems ?? Array.Empty<T>())
                item.PropertyChanged += OnItemPropertyChanged;

            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                item.PropertyChanged -= OnItemPropertyChanged;

            base.ClearItems();
        }

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e) => ItemPropertyChanged?.Invoke(sender, e);
    }
}
