/*
 * Code-behind for the Flickr share page, wired like the Facebook page: view model as DataContext,
 * browser handed over after InitializeComponent creates it, VisualState changes replayed through
 * VisualStateManager.
 */
using System.Windows;
using Microsoft.Phone.Controls;

namespace VallaVex.Social.Views
{
    public partial class FlickrShareView : PhoneApplicationPage
    {
        public FlickrShareView()
        {
            var viewModel = new FlickrShareViewModel();
            DataContext = viewModel;
            InitializeComponent();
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
