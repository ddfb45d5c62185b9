/*
 * Lists the window modes; Fullscreen is zero, so it is the default value.
 */
namespace ProjectQuint.Settings
{
    public enum WindowMode
    {
        Fullscreen,
        Windowed
    }
}
