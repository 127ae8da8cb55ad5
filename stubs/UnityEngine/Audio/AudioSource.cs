// Stand-in for UnityEngine.AudioSource: keeps its clip and every setting it is given, and whether it
// plays, with its place in the clip worked out from Time.time, the pitch and the clip's rate. A
// source that doesn't loop stops by itself at the clip's end. No sound comes out.
using System;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode
{
    Logarithmic = 0,
}

public sealed class AudioSource : Behaviour
{
    private AudioClip _clip;
    private float _pitch = 1f;
    private bool _playing;
    private double _startSample;
    private float _startTime;

    public AudioClip clip
    {
        get => _clip;
        set
        {
            _clip = value;
            _startSample = 0;
            _startTime = Time.time;
        }
    }

    public float volume { get; set; } = 1f;

    /// <summary>Changing it while playing goes on from where the clip has got to.</summary>
    public float pitch
    {
        get => _pitch;
        set
        {
            Rebase();
            _pitch = value;
        }
    }

    public bool loop { get; set; }

    public float spatialBlend { get; set; }

    public float minDistance { get; set; } = 1f;

    public float maxDistance { get; set; } = 500f;

    public AudioRolloffMode rolloffMode { get; set; }

    public float dopplerLevel { get; set; } = 1f;

    public bool playOnAwake { get; set; } = true;

    public AudioMixerGroup outputAudioMixerGroup { get; set; }

    /// <summary>Playing, with a clip, and (if it doesn't loop) not yet past the clip's end.</summary>
    public bool isPlaying
    {
        get
        {
            if (_playing && (_clip == null || !loop && Position() >= _clip.samples)) Stop();
            return _playing;
        }
    }

    /// <summary>Where in the clip it is, in samples; setting it moves there (and a Play starts there).</summary>
    public int timeSamples
    {
        get
        {
            if (_clip == null || !isPlaying) return (int)_startSample;
            double at = Position();
            return (int)(loop ? at % _clip.samples : at);
        }
        set
        {
            _startSample = _clip == null ? 0 : Math.Clamp(value, 0, _clip.samples - 1);
            _startTime = Time.time;
        }
    }

    /// <summary>Starts the clip from timeSamples, or from the start again if it is already playing.
    /// Without a clip, or switched off, it doesn't play.</summary>
    public void Play()
    {
        if (_clip == null || !isActiveAndEnabled) return;
        if (isPlaying) _startSample = 0;
        _playing = true;
        _startTime = Time.time;
    }

    /// <summary>Stops it and goes back to the clip's start.</summary>
    public void Stop()
    {
        _playing = false;
        _startSample = 0;
    }

    /// <summary>Samples into the clip since the start, unwrapped; pitch sets the rate.</summary>
    private double Position()
        => _playing && _clip != null
            ? _startSample + (Time.time - _startTime) * (double)_clip.frequency * Math.Abs(_pitch)
            : _startSample;

    private void Rebase()
    {
        if (_playing && _clip != null)
        {
            double at = Position();
            _startSample = loop ? at % _clip.samples : Math.Min(at, _clip.samples);
        }
        _startTime = Time.time;
    }
}
