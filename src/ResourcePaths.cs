/*
 * Builds component paths for the share pages compiled into this assembly, in the form
 * /AssemblyName;component/Views/Page.xaml.
 */
using System.Reflection;
using VallaVex.Reflection;

namespace VallaVex.Social
{
    public static class ResourcePaths
    {
        /// <summary>
        /// Computed once, when the class is first used, from the assembly that holds this code, so
        /// every path names that assembly.
        /// </summary>
        static readonly string assemblyName = Assembly.GetExecutingAssembly().GetShortName();


        public static string ShareStartPage
        {
            get { return @"/" + assemblyName + ";component/Views/SelectShareServiceView.xaml"; }
        }

        public static string FacebookShareView
        {
            get { return @"/" + assemblyName + ";component/Views/FacebookShareView.xaml"; }
        }

        public static string TwitterShareView
        {
            get { return @"/" + assemblyName + ";component/Views/TwitterShareView.xaml"; }
        }

        public static string FlickrShareView
        {
            get { return @"/" + assemblyName + ";component/Views/FlickrShareView.xaml"; }
        }
    }
}
