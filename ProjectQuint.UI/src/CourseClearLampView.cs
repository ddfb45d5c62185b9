/*
 * Creates and updates a small lamp element whose state shows only through one of three USS
 * classes, and derives that state from a course record.
 */
using ProjectQuint.Library;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    internal static class CourseClearLampView
    {
        private const string NotPlayedClass = "pq-course-lamp--not-played";
        private const string FailedClass = "pq-course-lamp--failed";
        private const string ClearedClass = "pq-course-lamp--cleared";

        public static VisualElement Create(string name = "course-lamp")
        {
            var lamp = new VisualElement
            {
                name = name,
                pickingMode = PickingMode.Ignore,
            };
            lamp.AddToClassList("pq-course-lamp");
            SetState(lamp, CourseClearLampState.NotPlayed);
            return lamp;
        }

        /// <summary>
        /// A null record, or one without a stored result, counts as not played; otherwise the
        /// Cleared flag chooses between cleared and failed.
        /// </summary>
        public static CourseClearLampState Resolve(AeryCourseRecord record)
        {
            if (record?.HasRecord != true)
            {
                return CourseClearLampState.NotPlayed;
            }

            return record.Cleared
                ? CourseClearLampState.Cleared
                : CourseClearLampState.Failed;
        }

        /// <summary>
        /// Each call sets every state class on or off, so switching states never leaves an old
        /// class behind. A null lamp is ignored.
        /// </summary>
        public static void SetState(VisualElement lamp, CourseClearLampState state)
        {
            if (lamp == null)
            {
                return;
            }

            lamp.EnableInClassList(
                NotPlayedClass,
                state == CourseClearLampState.NotPlayed);
            lamp.EnableInClassList(
                FailedClass,
                state == CourseClearLampState.Failed);
            lamp.EnableInClassList(
                ClearedClass,
                state == CourseClearLampState.Cleared);
        }
    }
}
