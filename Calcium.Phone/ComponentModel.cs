/*
 * Gives view models a base that raises PropertyChanged only when a field's value really changes,
 * and validates again whenever a property marked [Validate] is assigned. Validation gathers errors
 * from GetPropertyErrors for every marked property and reports them through ValidationComplete;
 * IsComplete runs the same pass to choose among a complete, an incomplete or an error action. The
 * constructor hooks the root Frame's Navigated event, so NavigatedTo fires only for a page whose
 * DataContext is this instance. MessageService and Navigate resolve their services from
 * Dependency, so those services must be registered before either is used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using VallaVex.Services;
using VallaVex.Windows.Navigation;

namespace VallaVex.ComponentModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected ViewModelBase(string title)
        {
            this.title = title;
            // Application.Current is null outside a running application, and a root visual that is
            // not a Frame also gives null; in either case NavigatedTo is never raised.
            var frame = Application.Current == null ? null : Application.Current.RootVisual as Frame;
            if (frame != null)
            {
                // The handler is never removed, so the frame keeps this view model reachable for
                // as long as the frame lives.
                frame.Navigated += HandleFrameNavigated;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the root frame navigates to the page whose DataContext is this view model.
        /// </summary>
        public event EventHandler NavigatedTo;

        public event EventHandler<ValidationCompleteEventArgs> ValidationComplete;

        void HandleFrameNavigated(object sender, NavigationEventArgs e)
        {
            var page = e.Content as FrameworkElement;
            var handler = NavigatedTo;
            // Comparison is by reference, so only the very instance set as the page's DataContext
            // hears of the navigation.
            if (page != null && page.DataContext == this && handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        string title;

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                // The lambda only supplies the name "Title" through the expression overload below.
                Assign(() => Title, ref title, value);
            }
        }

        protected IMessageService MessageService
        {
            get { return Dependency.Resolve<IMessageService>(); }
        }

        protected void Navigate(string url)
        {
            Dependency.Resolve<INavigationService>().Navigate(url);
        }

        /// <summary>
        /// The property may be of a wider type than its field, as a collection exposed as IEnumerable.
        /// </summary>
        protected void Assign<TProperty, TField>(Expression<Func<TProperty>> property, ref TField field, TField value)
        {
            // Only a lambda whose body is a plain member access, such as () => Title, works; any
            // other body fails the cast with InvalidCastException. TProperty matters for nothing
            // but the name, and the comparison uses the field's type.
            Assign(((MemberExpression)property.Body).Member.Name, ref field, value);
        }

        /// <summary>
        /// Sets the field and raises PropertyChanged when the value differs; a property marked
        /// [Validate] then has the view model validated.
        /// </summary>
        protected void Assign<T>(string propertyName, ref T field, T value)
        {
            // The default comparer uses Equals, so assigning an equal but distinct value, such as
            // the same text in a new string, raises nothing and runs no validation.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
            // The name is looked up on the runtime type, so it must name a public property there;
            // otherwise GetProperty returns null and this line throws. Validation runs after
            // PropertyChanged, so handlers see the new value first.
            if (GetType().GetProperty(propertyName).IsDefined(typeof(ValidateAttribute), true))
            {
                Validate();
            }
        }

        /// <summary>
        /// Override to return the errors for one property, given its name and current value; with
        /// no override every form counts as complete.
        /// </summary>
        protected virtual IEnumerable<DataValidationError> GetPropertyErrors(string propertyName, object value)
        {
            return Enumerable.Empty<DataValidationError>();
        }

        List<DataValidationError> Validate()
        {
            // Reads every public [Validate] property by reflection, inherited ones included, and
            // flattens their errors into one list; an exception from a getter or the override
            // reaches the caller.
            var errors = GetType().GetProperties()
                .Where(property => property.IsDefined(typeof(ValidateAttribute), true))
                .SelectMany(property => GetPropertyErrors(property.Name, property.GetValue(this, null)))
                .ToList();
            // Raised even when the list is empty, so subscribers can clear errors they show.
            var handler = ValidationComplete;
            if (handler != null)
            {
                handler(this, new ValidationCompleteEventArgs(errors));
            }
            return errors;
        }

        /// <summary>
        /// Validates every [Validate] property, then runs the action for a complete form, for an
        /// incomplete one, or for an exception thrown while validating.
        /// </summary>
        protected void IsComplete(Action completeAction, Action incompleteAction, Action<Exception> errorAction)
        {
            List<DataValidationError> errors;
            // Only the validation pass is guarded: ValidationComplete handlers run inside it, so
            // their exceptions go to errorAction, while an exception from completeAction or
            // incompleteAction reaches the caller.
            try
            {
                errors = Validate();
            }
            catch (Exception exception)
            {
                errorAction(exception);
                return;
            }
            if (errors.Count == 0)
            {
                completeAction();
            }
            else
            {
                incompleteAction();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ValidateAttribute : Attribute
    {
    }

    public class DataValidationError
    {
        public DataValidationError(int id, string errorMessage)
        {
            Id = id;
            ErrorMessage = errorMessage;
        }

        public int Id { get; private set; }

        public string ErrorMessage { get; private set; }
    }

    public class ValidationCompleteEventArgs : EventArgs
    {
        public ValidationCompleteEventArgs(IEnumerable<DataValidationError> errors)
        {
            // A null list throws ArgumentNullException here.
            Errors = ArgumentValidator.AssertNotNull(errors, "errors");
        }

        public IEnumerable<DataValidationError> Errors { get; private set; }
    }
}
