// Stands in for part of the Unity engine: Font, TextAnchor and KeyCode (nothing is drawn).
namespace UnityEngine
{
    public class Font : Object
    {
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum KeyCode
    {
        None = 0,
        UpArrow = 273,
        DownArrow = 274
    }
}
