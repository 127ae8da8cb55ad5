using UnityEngine;

namespace GravityGloves
{
    internal sealed class LoopSound
    {
        // How long it takes to come up to full volume.
        private const float Attack = 0.05f;

        // The name of the object holding the sound.
        private readonly string _name;

        // Evaluated on each update, not when this was made - the recording may
        // not be read yet when a sound is first made.
        private readonly System.Func<AudioClip> _clip;
        private readonly float _doppler;

        private AudioSource _source;
        private AudioClip _playing;
        private bool _unavailable;
        private float _level;
        private Vector3 _position;
        private float _pitch = 1;

        public LoopSound(string name, System.Func<AudioClip> clip, float doppler)
        { _name = name; _clip = clip; _doppler = doppler; }

        public bool IsSilent => _level <= 0;

        // The recording currently being played, if there is one.
        public RecordedSound Recording { get; set; }

        // Always 1 outside a recording.
        public float RecordingVolume => Recording != null && Recording.Clip != null ? Recording.Volume : 1;

        public void Update(Vector3 position, float volume, float pitch, float release)
        {
            _position = position;
            _pitch = pitch;

            float dt = Time.unscaledDeltaTime;
            // Rises with the short attack time and falls with the caller's release time. The floor
            // of 0.001 keeps the division finite.
            float tau = volume > _level ? Attack : release;
            // Exponential approach that doesn't depend on frame rate: when dt equals tau, the
            // level covers about 63% of the remaining gap.
            _level += (volume - _level) * (1 - Mathf.Exp(-dt / Mathf.Max(tau, 0.001f)));

            // Under 0.002 with a zero target counts as silent, so a fading sound stops instead of
            // playing near-inaudibly forever.
            if (volume <= 0 && _level < 0.002f) { Silence(); return; }
            if (!EnsureCreated()) return;

            AudioClip clip = Recording != null && Recording.Clip != null ? Recording.Clip : _clip();
            if (clip == null) { Silence(); return; }
            // The source is only restarted when the clip changes; setting the same clip again
            // every frame would restart the loop.
            if (clip != _playing)
            {
                _playing = clip;
                _source.Stop();
                _source.clip = clip;
            }

            _source.transform.position = position;
            _source.volume = Mathf.Clamp01(_level);
            _source.pitch = pitch;

            if (!_source.isPlaying)
            {
                // A recording starts at a random point, so two sounds playing
                // it don't line up.
                if (Recording != null && Recording.Clip != null)
                    _source.timeSamples = UnityEngine.Random.Range(0, Recording.Clip.samples);
                _source.Play();
            }
        }

        // Fade to silence over the given release.
        public void FadeOut(float release) => Update(_position, 0, _pitch, release);

        // Stop it now, whatever the release is set to.
        public void Silence()
        {
            _level = 0;
            if (_source != null && _source.isPlaying) _source.Stop();
        }

        // false when the audio source can't be created, so everything else
        // works without it rather than taking the mod down.
        private bool EnsureCreated()
        {
            if (_unavailable) return false;
            if (_source != null) return true;

            try
            {
                var holder = new GameObject(_name);
                // Survives level loads, so one source is reused for this sound for the rest of the
                // session.
                Object.DontDestroyOnLoad(holder);
                _source = holder.AddComponent<AudioSource>();
                _source.loop = true;
                _source.playOnAwake = false;
                _source.spatialBlend = 1; // 3D: comes from the object, so things behind the player are heard as behind them
                _source.rolloffMode = AudioRolloffMode.Logarithmic;
                _source.minDistance = 0.5f;
                _source.maxDistance = 30;
                _source.dopplerLevel = _doppler;
                _source.outputAudioMixerGroup = BoneLib.Audio.SoftInteraction;
                return true;
            }
            catch (System.Exception e)
            {
                // After one failure creation is never tried again, so the error isn't logged every
                // frame.
                _unavailable = true;
                Sounds.LogErrorOnce(e);
                return false;
            }
        }
    }
}
