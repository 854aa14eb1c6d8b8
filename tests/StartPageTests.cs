/*
 * These tests cover the start page that Share opens: its address and view, the list of networks
 * and the page each one opens, Cancel, the marketplace commands, the share services' argument
 * checks and the title. Each test begins on a freshly started example, as ShareTest sets it up.
 */
using System;
using System.Linq;
using Microsoft.Phone.Marketplace;
using VallaVex.Social.Controls;
using VallaVex.Social.Example;
using VallaVex.Social.Views;
using Xunit;

namespace VallaVex.Social.Tests
{
    public class StartPageTests : ShareTest
    {
        [Fact]
        public void ShareOpensTheStartPage()
        {
            Assert.Equal(ResourcePaths.ShareStartPage, Frame.CurrentSource.OriginalString);
            Assert.IsType<SelectShareServiceView>(Frame.Content);
        }

        [Fact]
        public void StartPageListsTheNetworksAndOpensTheChosenOne()
        {
            var startPage = Page<SelectShareServiceViewModel>();
            // The networks are listed in this order: Twitter, Facebook, Flickr.
            Assert.Equal(new[] { "Twitter", "Facebook", "Flickr" }, startPage.SocialNetworks.Select(network => network.Name));
            Assert.Equal("Favorite Image", startPage.Title);
            Open<FacebookShareViewModel>(SocialNetworkType.Facebook);
            Assert.IsType<FacebookShareView>(Frame.Content);
            // The value 7 names no network, and accepting it must throw.
            Assert.Throws<ArgumentException>(() => startPage.AcceptCommand.Execute((SocialNetworkType)7));
        }

        [Theory]
        [InlineData(SocialNetworkType.Twitter)]
        [InlineData(SocialNetworkType.Facebook)]
        [InlineData(SocialNetworkType.Flickr)]
        public void CancelReturnsToTheAppsPage(SocialNetworkType network)
        {
            // Each network has its own view model type, so dynamic is used to reach the
            // CancelCommand they all have.
            Program.Tap(Open<dynamic>(network).CancelCommand);
            Assert.Equal("/MainPage.xaml", Frame.CurrentSource.OriginalString);
            Assert.Null(Frame.Content);
        }

        [Fact]
        public void ReviewAndRegisterReachTheMarketplaceAndRegisterOnlyInATrial()
        {
            var startPage = Page<SelectShareServiceViewModel>();
            Program.Tap(startPage.ReviewCommand);
            Program.Tap(startPage.RegisterCommand);
            Assert.Contains("Marketplace: review this app", Program.Output.ToString());
            Assert.Contains("Marketplace: buy this app", Program.Output.ToString());
            // The flag is static and shared by every later test, so it is set back to true in the
            // finally block even when an assertion fails.
            LicenseInformation.trial = false;
            try
            {
                Assert.False(startPage.RegisterCommand.CanExecute(null));
                Assert.True(startPage.ReviewCommand.CanExecute(null));
            }
            finally
            {
                LicenseInformation.trial = true;
            }
        }

        [Fact]
        public void MockServiceChecksItsArgumentsAndRunsTheActionAtOnce()
        {
            var shared = false;
            var image = new Uri("photo.jpg", UriKind.Relative);
            new MockImageShareService().Share(image, () => shared = true);
            Assert.True(shared);
            Assert.Throws<ArgumentNullException>(() => new MockImageShareService().Share(null, () => { }));
            // The real service checks its action too: a null action throws even though the image
            // is valid.
            Assert.Throws<ArgumentNullException>(() => new ImageShareService().Share(image, null));
        }

        [Fact]
        public void TitleShowsShareUnlessTheAppRegistersItsTitle()
        {
            new TitleControl();
            Assert.Equal("share", Page<SelectShareServiceViewModel>().AppTitle);
            Dependency.Register("AppTitle", "Photo Booth");
            Assert.Equal("Photo Booth", new SelectShareServiceViewModel().AppTitle);
        }
    }
}
