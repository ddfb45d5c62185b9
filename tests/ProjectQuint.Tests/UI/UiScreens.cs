using System;
using ProjectQuint.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.Tests.UI
{
    /// <summary>
    /// Reads the visible screens the way a player sees them: the visible element with a name and
    /// its text, and clicks on visible elements.
    /// </summary>
    internal static class UiScreens
    {
        public static string Text(string name)
        {
            var element = StandInPanels.FindVisible(name) as TextElement;
            if (element == null)
            {
                throw new InvalidOperationException("No visible text element '" + name + "'.");
            }

            return element.text;
        }

        public static bool Visible(string name)
        {
            return StandInPanels.FindVisible(name) != null;
        }

        public static void Click(string name)
        {
            if (!StandInPanels.Click(name))
            {
                throw new InvalidOperationException("Nothing visible named '" + name + "' took the click.");
            }
        }
    }
}
