/*
 * Immutable value holding an audio load's outcome: a status, an optional clip and a detail
 * message.
 */
using UnityEngine;

namespace ProjectQuint.Audio
{
    internal readonly struct AudioResourceLoadResult
    {
        public AudioResourceLoadResult(AudioResourceLoadStatus status, AudioClip clip = null, string detail = null)
        {
            Status = status;
            Clip = clip;
            // A null detail becomes empty, so Detail is never null.
            Detail = detail ?? string.Empty;
        }

        public AudioResourceLoadStatus Status { get; }

        public AudioClip Clip { get; }

        public string Detail { get; }
    }
}
