/*
 * Mutable value struct carrying a URL string, two indices and boolean requests, including URL
 * focus.
 */
namespace ProjectQuint.UI
{
    public struct DifficultyTableUiResult
    {
        public string Url;
        public int SelectedIndex;
        public int PresetIndex;
        public bool Save;
        public bool Clear;
        public bool Back;
        public bool UrlFocused;
    }
}
