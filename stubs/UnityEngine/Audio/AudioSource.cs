// Stands in for part of the Unity engine: AudioSource. Nothing is heard; the source keeps the settings it is given.
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public int priority { get; set; } = 128;

        public bool bypassEffects { get; set; }

        public bool bypassListenerEffects { get; set; }

        public bool bypassReverbZones { get; set; }

        // Would start the clip when AudioSettings.dspTime reaches time; the sound goes nowhere.
        public void PlayScheduled(double time)
        {
        }

        // Would play the clip once over what is already playing; the sound goes nowhere.
        public void PlayOneShot(AudioClip clip)
        {
        }

        public void Stop()
        {
        }
    }
}
