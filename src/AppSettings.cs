/*
 * Provides one shared settings object through Instance, and its SystemTrayVisible property is
 * always false.
 */
namespace VallaVex.Social
{
    public class AppSettings
    {
        AppSettings()
        {
            
        }

        public bool SystemTrayVisible
        {
            get
            {
                return false;
            }
        }

        public static AppSettings Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// This nested class holds the only instance, which is built through the private
        /// constructor.
        /// </summary>
        class Nested
        {
            internal static readonly AppSettings instance = new AppSettings();
        }
    }
}
