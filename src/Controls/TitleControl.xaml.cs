/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace VallaVex.Social.Controls
{
    public partial class TitleControl : UserControl
    {
        public TitleControl()
        {
            InitializeComponent();
        }
    }
}
