/*
 * Code-behind for the Twitter share page; unlike the Facebook and Flickr pages it passes no
 * browser and maps no visual states.
 */
using System.Windows.Controls;
using VallaVex.Services;
using Microsoft.Phone.Controls;
using VallaVex.Phone.Services;

namespace VallaVex.Social.Views
{
    public partial class TwitterShareView : PhoneApplicationPage
    {
        public TwitterShareView()
        {
            var viewModel = new TwitterShareViewModel();
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
