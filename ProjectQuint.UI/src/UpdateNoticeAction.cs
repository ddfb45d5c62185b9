/*
 * Update notice options; the presenter casts action element index 0, 1 or 2 to this enum, so the
 * order matters.
 */
namespace ProjectQuint.UI
{
    public enum UpdateNoticeAction
    {
        OpenDownload,
        Later,
        Skip
    }
}
