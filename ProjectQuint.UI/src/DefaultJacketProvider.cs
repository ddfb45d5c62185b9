/*
 * Loads the default jacket texture from Resources on first access and caches it. A failed load is
 * logged once and never retried, so later reads return null without another lookup.
 */
using UnityEngine;

namespace ProjectQuint.UI
{
    internal static class DefaultJacketProvider
    {
        internal const string CacheKey = "projectquint://default-jacket";
        private const string ResourcePath = "ProjectQuint/UI/DefaultJacket";
        private static Texture2D _texture;
        private static bool _loadAttempted;

        public static Texture2D Texture
        {
            get
            {
                if (_texture != null || _loadAttempted) return _texture;
                _loadAttempted = true;
                _texture = Resources.Load<Texture2D>(ResourcePath);
                if (_texture == null)
                    Debug.LogError("[ProjectQuint UI] Default jacket resource is missing: Assets/Resources/ProjectQuint/UI/DefaultJacket.png");
                return _texture;
            }
        }
    }
}
