#nullable enable

using System;
using System.IO;
using ProjectQuint.Core.Charts;
using UnityEngine;
using UnityEngine.Video;

namespace ProjectQuint.Video
{
    internal sealed partial class BmsBgaSystem
    {
        private sealed partial class BgaTrack
        {
            /// <summary>
            /// Makes an event the active one. Its status (missing or unsupported file) becomes the
            /// track status. A video restarts from the event's start, also when the event repeats
            /// the clip that is already playing; anything else pauses the player.
            /// </summary>
            private void Activate(PlayableVisualEvent item, bool visible)
            {
                BgaResource? resource = Resource(item);
                _activeResource = resource;
                _activeEventTime = item.Time;
                Status = resource?.Status ?? string.Empty;
                if (resource?.Kind != BgaResourceKind.Video)
                {
                    if (_player.isPlaying)
                        _player.Pause();
                    return;
                }
                SetVisible(visible, restartVideo: true);
            }

            /// <summary>
            /// Asks the player to prepare a path. A path that is already pending is not asked for
            /// again, so a clip that is still preparing, or that failed, is not requested every
            /// frame; Stop clears the pending path.
            /// </summary>
            private void BeginPrepare(string path)
            {
                if (string.Equals(_pendingPath, path, StringComparison.Ordinal))
                    return;
                _pendingPath = path;
                _preparedPath = string.Empty;
                _preparing = true;
                _player.source = VideoSource.Url;
                _player.url = path;
                _player.Prepare();
            }

            /// <summary>
            /// A clip the player cannot open ends its preparation; the track shows nothing for it
            /// and reports the error as its status.
            /// </summary>
            private void OnVideoError(VideoPlayer source, string message)
            {
                _preparing = false;
                _preparedPath = string.Empty;
                Status = "BGA VIDEO ERROR // " + Path.GetFileName(_pendingPath);
                Debug.LogWarning($"[ProjectQuint] Could not play BGA video '{_pendingPath}': {message}");
            }
        }
    }
}
