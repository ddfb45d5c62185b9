/*
 * Mutable value struct holding a selected index, a float speed delta and three boolean requests
 * from course select.
 */
namespace ProjectQuint.UI
{
    public struct CourseSelectUiResult
    {
        public int SelectedIndex;
        public float SpeedDelta;
        public bool ToggleMirror;
        public bool Play;
        public bool Back;
    }
}
