/*
 * Names the three social networks that each have a share page.
 */
namespace VallaVex.Social.Views
{
    public enum SocialNetworkType
    {
        Twitter,
        Facebook,
        Flickr
    }
}
