/*
 * Supplies binding helpers: a command that forwards ICommand calls to delegates after casting the
 * parameter to T, and converters between bool and Visibility and between a bool and its inverse.
 * CanExecuteChanged is raised only by RaiseCanExecuteChanged, so a view model must call it
 * whenever its condition changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace VallaVex.Windows
{
    public class DelegateCommand<T> : ICommand
    {
        readonly Action<T> executeAction;
        readonly Func<T, bool> canExecuteFunc;

        public DelegateCommand(Action<T> executeAction, Func<T, bool> canExecuteFunc = null)
        {
            this.executeAction = ArgumentValidator.AssertNotNull(executeAction, "executeAction");
            this.canExecuteFunc = canExecuteFunc;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // With no predicate the command can always run. The cast throws when the parameter is
            // not a T; null passes for a reference type but throws NullReferenceException for a
            // value-type T.
            return canExecuteFunc == null || canExecuteFunc((T)parameter);
        }

        public void Execute(object parameter)
        {
            executeAction((T)parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecuteFunc = null)
            : base(executeAction, canExecuteFunc)
        {
        }
    }
}

namespace VallaVex.Windows.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than the boolean true, null included, collapses.
            return value is bool && (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Visible maps back to true; Collapsed or any value that is not a Visibility
            // gives false.
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }

    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects a bool in both directions; null or another type throws on the cast.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}

namespace VallaVex.Windows.Navigation
{
    public interface INavigationService
    {
        void Navigate(string url);

        void Navigate(Uri source);
    }
}
