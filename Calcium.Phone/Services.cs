/*
 * Defines the message bus and the service contracts that view models resolve through Dependency,
 * with the phone implementations behind them. MessageBus hands a published message to each
 * subscriber whose IMessageSubscriber<T> matches the type the message was published as.
 * SettingsService writes to isolated storage and then publishes a SettingChangeEventArgs on the
 * registered IMessageBus, so the bus must be registered before any setting is saved.
 * NavigationService, MessageService and MarketplaceService are thin wrappers over the root frame,
 * MessageBox and the Marketplace tasks.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Tasks;
using VallaVex.Messaging;
using VallaVex.Services;
using VallaVex.Windows.Navigation;

namespace VallaVex.Messaging
{
    public interface IMessageSubscriber<T>
    {
        void ReceiveMessage(T message);
    }

    public interface IMessageBus
    {
        void Subscribe<T>(IMessageSubscriber<T> subscriber);

        void Publish<T>(T message);
    }

    public class MessageBus : IMessageBus
    {
        /// <summary>
        /// Held as object because each subscriber may be for a different T; a subscriber added
        /// twice receives each message twice.
        /// </summary>
        readonly List<object> subscribers = new List<object>();

        public void Subscribe<T>(IMessageSubscriber<T> subscriber)
        {
            lock (subscribers)
            {
                // A null subscriber throws inside the lock and nothing is added.
                subscribers.Add(ArgumentValidator.AssertNotNull(subscriber, "subscriber"));
            }
        }

        public void Publish<T>(T message)
        {
            List<IMessageSubscriber<T>> receivers;
            lock (subscribers)
            {
                // Matching uses T as known at the call, not the message's runtime type, and the
                // interface is not declared contravariant: Publish<object>(x) reaches only
                // IMessageSubscriber<object> subscribers, and a subscriber to a base type misses
                // messages published as a derived type.
                receivers = subscribers.OfType<IMessageSubscriber<T>>().ToList();
            }
            // Delivery works on a snapshot outside the lock, so a subscriber may subscribe others
            // while receiving; those miss the current message. Subscribers run one by one on the
            // publishing thread, and one that throws stops delivery to the rest.
            foreach (var receiver in receivers)
            {
                receiver.ReceiveMessage(message);
            }
        }
    }
}

namespace VallaVex.Services
{
    public enum MessageImportance
    {
        Low,
        Medium,
        High
    }

    public interface IMessageService
    {
        /// <summary>
        /// The defaults apply only through this interface, since MessageService declares the same
        /// parameters without them.
        /// </summary>
        void ShowMessage(string message, string caption = null, MessageImportance importance = MessageImportance.Medium);

        void ShowError(string message, string caption = null);
    }

    public interface ISettingsService
    {
        T GetSetting<T>(string key, T defaultValue);

        void SetSetting<T>(string key, T value);
    }

    /// <summary>
    /// Published on the message bus when a setting changes.
    /// </summary>
    public class SettingChangeEventArgs : EventArgs
    {
        public SettingChangeEventArgs(string settingName, object newValue)
        {
            SettingName = settingName;
            NewValue = newValue;
        }

        public string SettingName { get; private set; }

        public object NewValue { get; private set; }
    }

    public interface IMarketplaceService
    {
        bool Trial { get; }

        void Review();

        void Register();
    }
}

namespace VallaVex.Phone.Services
{
    /// <summary>
    /// Navigates the application's root frame.
    /// </summary>
    public class NavigationService : INavigationService
    {
        public void Navigate(string url)
        {
            Navigate(new Uri(url, UriKind.Relative));
        }

        /// <summary>
        /// Throws InvalidCastException when the root visual is not a Frame.
        /// </summary>
        public void Navigate(Uri source)
        {
            ((Frame)Application.Current.RootVisual).Navigate(source);
        }
    }

    public class MessageService : IMessageService
    {
        /// <summary>
        /// Importance is not used; a null caption shows as empty.
        /// </summary>
        public void ShowMessage(string message, string caption, MessageImportance importance)
        {
            MessageBox.Show(message, caption ?? string.Empty, MessageBoxButton.OK);
        }

        public void ShowError(string message, string caption)
        {
            MessageBox.Show(message, caption ?? "Error", MessageBoxButton.OK);
        }
    }

    public class SettingsService : ISettingsService
    {
        public T GetSetting<T>(string key, T defaultValue)
        {
            object value;
            // A stored value of another type makes the cast throw InvalidCastException rather than
            // fall back to defaultValue; a stored null also throws when T is a non-nullable value
            // type.
            return IsolatedStorageSettings.ApplicationSettings.TryGetValue(key, out value) ? (T)value : defaultValue;
        }

        public void SetSetting<T>(string key, T value)
        {
            IsolatedStorageSettings.ApplicationSettings[key] = value;
            // The change is published even when the value equals the stored one; with no
            // IMessageBus registered, Resolve throws KeyNotFoundException after the value is
            // already stored.
            Dependency.Resolve<IMessageBus>().Publish(new SettingChangeEventArgs(key, value));
        }
    }

    public class MarketplaceService : IMarketplaceService
    {
        public bool Trial
        {
            // A new LicenseInformation is created on every read, so each read queries the license
            // again.
            get { return new LicenseInformation().IsTrial(); }
        }

        public void Review()
        {
            new MarketplaceReviewTask().Show();
        }

        public void Register()
        {
            new MarketplaceDetailTask().Show();
        }
    }
}
