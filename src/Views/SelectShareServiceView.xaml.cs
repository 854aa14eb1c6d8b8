/*
 * Code-behind for the share start page, ResourcePaths.ShareStartPage; it sets a new view model as
 * DataContext before loading the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using VallaVex.Social;
using Microsoft.Phone.Controls;
using VallaVex.Social.Views;

namespace VallaVex.Social.Views
{
    public partial class SelectShareServiceView : PhoneApplicationPage
    {
        public SelectShareServiceView()
        {
            DataContext = new SelectShareServiceViewModel();
            InitializeComponent();
        }
    }
}
