/*
 * Mutable value struct pairing a selected badge index with a featured course id.
 */
namespace ProjectQuint.UI
{
    internal struct ProfileBadgeUiResult
    {
        public int SelectedIndex;
        public string FeaturedCourseId;
    }
}
