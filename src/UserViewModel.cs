/*
 * Base view model for the share pages. It supplies review and register commands backed by the
 * marketplace service and a title taken from the container. It also offers bindable VisualState,
 * Busy and Message properties that subclasses set. It subscribes itself to setting-change messages
 * on the message bus, which reach an overridable handler that does nothing by default. At design
 * time the constructor returns early, so the commands stay null and the title stays unset.
 */
using System;
using System.Windows.Input;
using VallaVex.ComponentModel;
using VallaVex.Messaging;
using VallaVex.Services;
using VallaVex.Windows;

namespace VallaVex.Social
{
    public abstract class UserViewModel : ViewModelBase, IMessageSubscriber<SettingChangeEventArgs>
    {
        protected UserViewModel()
            : this(null)
        {
        }

        protected UserViewModel(string title)
            : base(title)
        {
            if (EnvironmentValues.DesignTime)
            {
                return;
            }
            reviewCommand = new DelegateCommand(obj => Review());
            // Register is enabled only while the marketplace service reports a trial. CanRegister
            // resolves the service again on every query.
            registerCommand = new DelegateCommand(obj => Register(), obj => CanRegister());
            var messageBus = Dependency.Resolve<IMessageBus>();
            // Registers this instance so that ReceiveMessage gets the SettingChangeEventArgs
            // published on the bus.
            messageBus.Subscribe(this);

            // The container may supply the title under AppTitle, and otherwise it falls back to
            // share. The field is set directly, so no change notification is raised.
            if (!Dependency.TryResolve(out appTitle, "AppTitle"))
            {
                appTitle = @"share";
            }
        }

        readonly DelegateCommand reviewCommand;
        readonly DelegateCommand registerCommand;

        bool CanRegister()
        {
            var marketplaceService = Dependency.Resolve<IMarketplaceService>();
            return marketplaceService.Trial;
        }

        void Review()
        {
            var marketplaceService = Dependency.Resolve<IMarketplaceService>();
            marketplaceService.Review();
        }

        public ICommand ReviewCommand
        {
            get { return reviewCommand; }
        }

        void Register()
        {
            var marketplaceService = Dependency.Resolve<IMarketplaceService>();
            marketplaceService.Register();
        }

        public ICommand RegisterCommand
        {
            get { return registerCommand; }
        }

        string visualState;

        public string VisualState
        {
            get
            {
                return visualState;
            }
            protected set
            {
                // Uses the string-name overload of Assign, unlike the other setters, so the
                // literal must be kept in step if the property is renamed.
                Assign("VisualState", ref visualState, value);
            }
        }

        /// <summary>
        /// Empty by default. Subclasses override it to react to setting changes.
        /// </summary>
        public virtual void ReceiveMessage(SettingChangeEventArgs message)
        {
        }

        string appTitle;

        public string AppTitle
        {
            get
            {
                return appTitle;
            }
            private set
            {
                Assign(() => AppTitle, ref appTitle, value);
            }
        }

        /// <summary>
        /// Exposes the shared settings singleton so views can bind to it.
        /// </summary>
        public AppSettings AppSettings
        {
            get
            {
                return AppSettings.Instance;
            }
        }

        bool busy;

        public bool Busy
        {
            get
            {
                return busy;
            }
            protected set
            {
                Assign(() => Busy, ref busy, value);
            }
        }

        string message;

        public string Message
        {
            get
            {
                return message;
            }
            protected set
            {
                Assign(() => Message, ref message, value);
            }
        }
    }
}
