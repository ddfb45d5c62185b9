using UnityEngine;

namespace ProjectQuint.Persistence
{
    /// <summary>
    /// Outcome of a profile photo import or reset: the status line to show, the new avatar (null
    /// when there is none) and where a replaced photo was moved to (null when nothing was).
    /// </summary>
    internal sealed class ProfileImageOperationResult
    {
        public ProfileImageOperationResult(bool success, string status, Texture2D texture, string recoveryPath)
        {
            Success = success;
            Status = status ?? string.Empty;
            Texture = texture;
            RecoveryPath = recoveryPath;
        }

        public bool Success { get; }
        public string Status { get; }
        public Texture2D Texture { get; }
        public string RecoveryPath { get; }
    }
}
