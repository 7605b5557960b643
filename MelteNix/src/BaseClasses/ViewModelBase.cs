/*
 * Gives view models Prism's BindableBase property notification plus INotifyDataErrorInfo
 * validation. ValidateProperty runs the DataAnnotations attribute checks for one property and
 * stores the results in a Prism ErrorsContainer. The container calls RaiseErrorsChanged, which
 * fires the explicitly implemented ErrorsChanged event so bound controls re-read GetErrors.
 * IsValid reports whether the container holds any errors.
 */
using Prism.Mvvm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace MelteNix.BaseClasses
{
    internal class ViewModelBase : BindableBase, INotifyDataErrorInfo
    {
        protected readonly ErrorsContainer<ValidationResult> ErrorsContainer;
        protected EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public ViewModelBase()
        {
            // The container calls RaiseErrorsChanged with the property name when SetErrors changes
            // that property's error list.
            ErrorsContainer = new ErrorsContainer<ValidationResult>(RaiseErrorsChanged);
        }

        public virtual bool IsValid
        {
            get { return !((INotifyDataErrorInfo)this).HasErrors; }
        }

        event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged
        {
            add { ErrorsChanged += value; }
            remove { ErrorsChanged -= value; }
        }

        bool INotifyDataErrorInfo.HasErrors
        {
            get { return ErrorsContainer?.HasErrors ?? false; }
        }

        IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
        {
            return ErrorsContainer?.GetErrors(propertyName);
        }

        protected void RaiseErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// When called from a property setter, CallerMemberName supplies that property's name. The
        /// name becomes the ValidationContext member, so the attributes on that property are
        /// checked against value.
        /// </summary>
        protected void ValidateProperty(object value, [CallerMemberName] string propertyName = null)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            ValidateProperty(
                new ValidationContext(
                    this, serviceProvider: null, items: null)
                {
                    MemberName = propertyName
                },
                value);
        }

        protected virtual void ValidateProperty(ValidationContext validationContext, object value)
        {
            if (validationContext == null)
            {
                throw new ArgumentNullException(nameof(validationContext));
            }

            var results = new List<ValidationResult>();

            // Only the attributes on this one property are checked. Passing an empty results list
            // to SetErrors replaces any errors the property had before.
            Validator.TryValidateProperty(value, validationContext, results);

            ErrorsContainer?.SetErrors(validationContext.MemberName, results);
        }
    }
}
