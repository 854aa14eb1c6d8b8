/*
 * Code-behind for the Facebook share page: creates its view model, hands it the page's browser
 * control and turns VisualState property changes into visual state transitions.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace VallaVex.Social.Views
{
    public partial class FacebookShareView : PhoneApplicationPage
    {
        public FacebookShareView()
        {
            var viewModel = new FacebookShareViewModel();
            DataContext = viewModel;
            InitializeComponent();
            // The webBrowser field exists only after InitializeComponent.
            viewModel.WebBrowser = webBrowser;
            viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "VisualState")
                {
                    VisualStateManager.GoToState(this, viewModel.VisualState, true);
                }
            };
        }
    }
}
