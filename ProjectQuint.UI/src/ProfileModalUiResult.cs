/*
 * Mutable value struct for the profile modal: tab, rating context step, badge and collection
 * selection, featured course id, and image and close requests.
 */
namespace ProjectQuint.UI
{
    public struct ProfileModalUiResult
    {
        public int SelectedTab;
        public int RatingContextDelta;
        public int SelectedBadgeIndex;
        public int SelectedCollectionColumn;
        public int SelectedCollectionIndex;
        public string FeaturedBadgeCourseId;
        public bool ChangeProfileImage;
        public bool ResetProfileImage;
        public bool Close;
    }
}
