/*
 * Presents three networks, Twitter, Facebook and Flickr. When AcceptCommand runs with a network
 * type, it navigates to the matching share view. SocialNetwork pairs a type with a delegate that
 * supplies its display name. SelectedSocialNetwork only tracks the bound selection, because the
 * command acts on its parameter and not on this property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VallaVex.Windows;

namespace VallaVex.Social.Views
{
    public class SelectShareServiceViewModel : UserViewModel
    {
        public SelectShareServiceViewModel()
            : base(SocialResources.SelectShareServiceView_Title)
        {
            // The command receives the chosen network type as its parameter.
            acceptCommand = new DelegateCommand<SocialNetworkType>(UseSocialNetworkCommand);
            SocialNetworks = new ObservableCollection<SocialNetwork>
            {
                new SocialNetwork(SocialNetworkType.Twitter, () => "Twitter"),
                new SocialNetwork(SocialNetworkType.Facebook, () => "Facebook"),
                new SocialNetwork(SocialNetworkType.Flickr, () => "Flickr")
            };
        }

        ObservableCollection<SocialNetwork> socialNetworks;

        public IEnumerable<SocialNetwork> SocialNetworks
        {
            get
            {
                return socialNetworks;
            }
            private set
            {
                // The value is cast to ObservableCollection, so assigning any other IEnumerable
                // throws InvalidCastException.
                Assign(() => SocialNetworks, ref socialNetworks, (ObservableCollection<SocialNetwork>)value);
            }
        }

        SocialNetwork selectedSocialNetwork;

        public SocialNetwork SelectedSocialNetwork
        {
            get
            {
                return selectedSocialNetwork;
            }
            set
            {
                Assign(() => SelectedSocialNetwork, ref selectedSocialNetwork, value);
            }
        }

        readonly DelegateCommand<SocialNetworkType> acceptCommand;

        /// <summary>
        /// Maps each known type to its view path. Any value outside the three handled types throws
        /// ArgumentException.
        /// </summary>
        void UseSocialNetworkCommand(SocialNetworkType socialNetworkType)
        {
            switch (socialNetworkType)
            {
                case SocialNetworkType.Facebook:
                    Navigate(ResourcePaths.FacebookShareView);
                    break;
                case SocialNetworkType.Flickr:
                    Navigate(ResourcePaths.FlickrShareView);
                    break;
                case SocialNetworkType.Twitter:
                    Navigate(ResourcePaths.TwitterShareView);
                    break;
                default:
                    throw new ArgumentException(@"Unknown social network. " + socialNetworkType);
            }
        }

        public DelegateCommand<SocialNetworkType> AcceptCommand
        {
            get { return acceptCommand; }
        }
    }

    public class SocialNetwork
    {
        public SocialNetworkType SocialNetworkType
        {
            get;
            private set;
        }

        /// <summary>
        /// The delegate runs on every read of Name, so the displayed text can change without
        /// rebuilding the item.
        /// </summary>
        readonly Func<string> getName;

        public string Name
        {
            get { return getName(); }
        }

        public SocialNetwork(SocialNetworkType socialNetworkType, Func<string> getName)
        {
            SocialNetworkType = socialNetworkType;
            this.getName = ArgumentValidator.AssertNotNull(getName, "getName");
        }
    }
}
