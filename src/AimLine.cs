using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace GravityGloves;

// A bright beam drawn from the hand to the object being pulled.
//
// It leaves the hand along the pull direction, bent toward the aim once
// the two are further apart than the stiffness setting allows, and curves
// on to the object. A wide glow and a thin core make up the beam; two
// additive light lines are drawn over it when their material is
// available, and a flare sits at the object's end.
//
// Ungripped it grows out from the hand to its set length; Retract backs
// it in over a given time and flashes when it arrives home.

internal sealed class AimLine
{
  const int Points = 32;
  const float FadeInTime = 0.12f;
  const float FadeOutTime = 0.15f;
  const float FlashTime = 0.3f;
  const float GrowTime = 0.15f;

  /// <summary>Time constant of the squeeze ease.</summary>
  const float SqueezeSmoothing = 0.05f;

  /// <summary>Shortest reach at which the beam is drawn.</summary>
  const float MinReach = 0.002f;

  /// <summary>Share of the alpha kept at the hand end when the flare
  /// setting is at zero.</summary>
  const float StartFade = 0.2f;

  const float FadeInEnd = 0.15f;
  const int CapVertices = 4;

  /// <summary>At full stiffness, how many degrees off the aim the beam
  /// may leave the hand.</summary>
  const float MaxStiffAngle = 45f;

  static Material _flareMaterial;
  static Material _lightMaterial;
  static bool _lightUnavailable;
  static AnimationCurve _beamWidth;
  Material _beamMaterial;
  LineRenderer _glow;
  LineRenderer _core;
  LineRenderer _flare;
  LineRenderer _light;
  LineRenderer _hot;
  bool _unavailable;
  float _visibility;
  float _flash;

  // The controller's squeeze, eased.
  float _squeeze = 1f;

  float _reach;
  bool _retracting;
  float _retractRate;
  bool _locked;
  Vector3 _source;
  float _sparkDebt;

  readonly Il2CppStructArray<Vector3> _points = new(Points);
  readonly LineColors _glowColors = new();
  readonly LineColors _coreColors = new();
  readonly LineColors _lightColors = new();
  readonly LineColors _hotColors = new();

  public bool IsShowing
  {
    get { return _visibility > 0f; }
  }

  public void Flash(float strength)
  {
    _flash = Mathf.Max(_flash, strength);
  }

  // source: where the pull is measured from; kept from the last call when null.
  public void Update(bool visible, Vector3 hand, Vector3 aim, Vector3? source, bool locked,
    Vector3 eye, float squeeze)
  {
    float delta = Time.unscaledDeltaTime;
    if (source.HasValue)
    {
      _source = source.Value;
    }

    if (visible)
    {
      _locked = locked;

      // Showing again ends any retract in progress.
      _retracting = false;
    }

    // Frame-rate independent ease: each frame closes 1 - e^(-dt/0.05) of the gap, so at 90 fps (dt
    // about 0.011) about 20% of the way to the target squeeze.
    _squeeze += (Mathf.Clamp01(squeeze) - _squeeze) * (1f - Mathf.Exp(-delta / SqueezeSmoothing));
    if (_retracting)
    {
      // _retractRate is set in Retract so the whole remaining reach is covered in the requested
      // time.
      _reach = Mathf.MoveTowards(_reach, 0f, delta * _retractRate);
      if (_reach <= 0f)
      {
        _retracting = false;
        Flash(1f);
      }
    }
    else if (visible)
    {
      // A beam that was hidden starts again from the hand.
      if (_visibility <= 0f)
      {
        // Starting at zero makes the beam grow out again instead of popping in at its last reach.
        _reach = 0f;
      }

      // BeamLength is a percentage; 100 gives a full reach of 1, covered in GrowTime (0.15 s) from
      // zero.
      _reach = Mathf.MoveTowards(_reach, Settings.BeamLength.Value / 100f, delta / GrowTime);
    }

    bool drawing = visible || _retracting;
    _visibility = Mathf.MoveTowards(_visibility, drawing ? 1f : 0f,
      delta / (drawing ? FadeInTime : FadeOutTime));
    _flash = Mathf.MoveTowards(_flash, 0f, delta / FlashTime);
    if (_visibility <= 0f)
    {
      SetEnabled(false);
      return;
    }

    if (!EnsureCreated())
    {
      return;
    }


    float distance = Vector3.Distance(hand, _source);
    float now = Time.unscaledTime;
    float peak = 1f + 0.6f * _flash;
    float scale = 1f + 0.05f * distance;
    float thickness = Settings.LineThickness.Value / 100f;
    float maxLight = Settings.LineOpacity.Value / 100f;
    // At full grip response an open hand (squeeze 0) leaves zero alpha; at response 0 the squeeze
    // has no effect.
    float gripResponse = 1f - Settings.LineGripResponse.Value / 100f * (1f - _squeeze);
    float flare = Settings.LineFlare.Value / 100f;
    // startShare rises from StartFade (0.2) at flare 0 to 1 at flare 1, values above 1 being
    // clamped.
    float startShare = Mathf.Lerp(StartFade, 1f, Mathf.Clamp01(flare));
    // Round caps are only drawn from flare 0.5 up.
    int caps = flare >= 0.5f ? CapVertices : 0;
    if (_reach > MinReach)
    {
      DrawBeam(hand, aim, distance, eye, now);
      _glow.widthMultiplier = (_locked ? 0.09f : 0.06f) * scale * peak * thickness;
      _core.widthMultiplier = (_locked ? 0.022f : 0.014f) * scale * (1f + 0.3f * _flash) * thickness;
      _glow.numCapVertices = caps;
      _core.numCapVertices = caps;
      SetColors(_glow, _glowColors,
        Palette.Apply(new Color(1f, 0.5f, 0.1f,
          Mathf.Clamp01((_locked ? 0.55f : 0.3f) * _visibility * peak * maxLight) * gripResponse)),
        startShare);
      SetColors(_core, _coreColors,
        Palette.Apply(new Color(1f, 0.85f, 0.6f,
          Mathf.Clamp01((_locked ? 1f : 0.65f) * _visibility * peak * maxLight) * gripResponse)),
        startShare);
      DrawLight(scale, peak, thickness, gripResponse, caps, startShare);
      EmitSparks(delta, visible ? Sparks.LineSparkRate(_locked, _squeeze) : 0f);
    }
    else
    {
      _glow.enabled = false;
      _core.enabled = false;
      SetLightEnabled(false);
    }

    if (flare > 0f)
    {
      // A locked flare pulses.
      float pulse = _locked ? 1f + Mathf.Sin(now * 14f) * 0.12f : 1f;

      // Set just off the object, toward the hand.
      Vector3 towardHand = distance > 0.01f ? (hand - _source) / distance : Vector3.zero;
      // Sized and faded independently of _reach, so the flare shows even while the beam has no
      // length.
      DrawFlare(_flare, _source + towardHand * 0.01f,
        (_locked ? 0.18f : 0.12f) * scale * peak * pulse * flare * (0.8f + 0.2f * gripResponse),
        Mathf.Clamp01((_locked ? 0.8f : 0.5f) * _visibility * maxLight) * gripResponse, eye);
    }
    else
    {
      _flare.enabled = false;
    }
  }

  // Backs the beam into the hand over the given seconds; a call at <= 0
  // hides it at once.
  public void Retract(float time)
  {
    // Nothing drawn means nothing to back in, so these cases hide at once.
    if (time <= 0f || _visibility <= 0f || _reach <= MinReach)
    {
      Hide();
      return;
    }

    _retracting = true;
    // Example: reach 0.8 over 0.4 s gives a rate of 2 per second.
    _retractRate = _reach / time;
  }

  public void Hide()
  {
    _visibility = 0f;
    _flash = 0f;
    _retracting = false;
    SetEnabled(false);
  }

  void DrawBeam(Vector3 hand, Vector3 aim, float distance, Vector3 eye, float time)
  {
    // With hand and source together there is no direction to the object, so the aim is used in its
    // place.
    Vector3 towardSource = distance > 0.0001f ? (_source - hand) / distance : aim;
    float maxAngle = Settings.LineStiffness.Value / 100f * MaxStiffAngle;
    float error = Vector3.Angle(towardSource, aim);
    // Only the excess over maxAngle is rotated away, so the beam leaves the hand at most maxAngle
    // off the aim; at stiffness 0 it always follows the aim.
    Vector3 pull = error > maxAngle
      ? Vector3.RotateTowards(towardSource, aim, (error - maxAngle) * Mathf.Deg2Rad, 0f)
      : towardSource;
    Vector3 control = hand + pull * (distance * 0.45f);
    // The wobble is pushed sideways across the view: perpendicular both to the beam and to the
    // line from the eye to its middle.
    Vector3 normal = Vector3.Cross(_source - hand, (hand + _source) * 0.5f - eye);
    // Falls back to up when the beam points straight at the eye or has no length, where the cross
    // product vanishes.
    normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up;

    // A locked beam wobbles less.
    float wobble = (_locked ? 0.0015f : 0.004f) + distance * (_locked ? 0.0003f : 0.0008f);
    for (int i = 0; i < Points; i++)
    {
      // The wobble tapers to zero at both ends of the strip.
      float progress = i / (float)(Points - 1);
      // progress runs 0..1 along the strip but t only covers the first _reach of the curve, so at
      // reach 0.3 the points span t = 0 up to 0.3: the beam is anchored at the hand and grows out
      // toward the object.
      float t = progress * _reach;
      float u = 1f - t;
      // Quadratic Bezier with t = 0 at the hand and t = 1 at the source; control sits 45% of the
      // distance out along the bent pull direction.
      Vector3 point = u * u * hand + 2f * u * t * control + t * t * _source;
      float ripple = 0.6f * Mathf.Sin(2f * Mathf.PI * (2.5f * t + 1.1f * time))
        + 0.4f * Mathf.Sin(2f * Mathf.PI * (4.3f * t - 0.7f * time));
      _points[i] = point + normal * (wobble * Mathf.Sin(Mathf.PI * progress) * ripple);
    }

    _glow.SetPositions(_points);
    _core.SetPositions(_points);
    _glow.enabled = true;
    _core.enabled = true;
    if (_light != null && _hot != null)
    {
      _light.SetPositions(_points);
      _hot.SetPositions(_points);
    }
  }

  void DrawLight(float scale, float peak, float thickness, float gripResponse, int caps, float startShare)
  {
    float maxLight = Settings.LineGlow.Value / 100f;
    if (_light == null || _hot == null || maxLight <= 0f)
    {
      SetLightEnabled(false);
      return;
    }

    _light.widthMultiplier = (_locked ? 0.035f : 0.025f) * scale * peak * thickness;
    _hot.widthMultiplier = (_locked ? 0.012f : 0.008f) * scale * (1f + 0.3f * _flash) * thickness;
    _light.numCapVertices = caps;
    _hot.numCapVertices = caps;
    SetColors(_light, _lightColors,
      Palette.Apply(new Color(1f, 0.5f, 0.1f,
        Mathf.Clamp01((_locked ? 0.35f : 0.2f) * _visibility * peak * maxLight) * gripResponse)),
      startShare);
    SetColors(_hot, _hotColors,
      Palette.Apply(new Color(1f, 0.75f, 0.45f,
        Mathf.Clamp01((_locked ? 0.5f : 0.3f) * _visibility * peak * maxLight) * gripResponse)),
      startShare);
    SetLightEnabled(true);
  }

  void SetLightEnabled(bool enabled)
  {
    if (_light != null)
    {
      _light.enabled = enabled;
    }

    if (_hot != null)
    {
      _hot.enabled = enabled;
    }
  }

  static void DrawFlare(LineRenderer flare, Vector3 center, float size, float alpha, Vector3 eye)
  {
    // Horizontal axis across the view, so the two-point flare faces the eye; it degrades when
    // looking straight up or down, hence the fallback.
    Vector3 billboard = Vector3.Cross(Vector3.up, center - eye);
    billboard = billboard.sqrMagnitude > 1e-8f ? billboard.normalized : Vector3.right;
    flare.SetPosition(0, center - billboard * (size * 0.5f));
    flare.SetPosition(1, center + billboard * (size * 0.5f));
    flare.widthMultiplier = size;
    Color color = Palette.Apply(new Color(1f, 0.6f, 0.2f, Mathf.Clamp01(alpha)));
    flare.startColor = color;
    flare.endColor = color;
    flare.enabled = true;
  }

  // Sparks start along the first 80% of the beam.
  void EmitSparks(float delta, float rate)
  {
    if (rate <= 0f)
    {
      _sparkDebt = 0f;
      return;
    }

    // Fractional spark counts carry over between frames; e.g. rate 30 at 90 fps emits one spark
    // every third frame.
    _sparkDebt += delta * rate;
    if (_sparkDebt < 1f)
    {
      return;
    }

    Color sparkColor = Palette.Apply(new Color(1f, 0.85f, 0.6f, 0.9f));
    while (_sparkDebt >= 1f)
    {
      _sparkDebt -= 1f;
      // Position in segments along the strip: 0..0.8 of the 31 segments, so up to 24.8.
      float along = Sparks.RandomValue() * 0.8f * (Points - 1);
      // Clamped so cell + 1 stays a valid point index.
      int cell = Mathf.Min((int) along, Points - 2);
      Vector3 from = _points[cell];
      Vector3 to = _points[cell + 1];
      Vector3 segment = to - from;
      Vector3 direction = segment.sqrMagnitude > 1e-10f ? segment.normalized : Vector3.zero;
      Sparks.EmitAlongLine(Vector3.Lerp(from, to, along - cell), direction, sparkColor);
    }
  }

  void SetEnabled(bool enabled)
  {
    if (_glow != null)
    {
      _glow.enabled = enabled;
    }

    if (_core != null)
    {
      _core.enabled = enabled;
    }

    if (_flare != null)
    {
      _flare.enabled = enabled;
    }

    if (!enabled)
    {
      SetLightEnabled(false);
    }
  }

  static void SetColors(LineRenderer line, LineColors colors, Color color, float startShare)
  {
    // Colour keys take full opacity; the alpha is moved into the alpha keys so the gradient alone
    // sets transparency.
    float alpha = Mathf.Clamp01(color.a);
    color.a = 1f;
    colors.ColorKeys[0] = new GradientColorKey(color, 0f);
    colors.ColorKeys[1] = new GradientColorKey(color, 1f);
    colors.AlphaKeys[0] = new GradientAlphaKey(alpha * startShare, 0f);
    // Alpha rises from the start share to 85% by 15% of the length, then fades to zero at the
    // object end.
    colors.AlphaKeys[1] = new GradientAlphaKey(alpha * 0.85f, FadeInEnd);
    colors.AlphaKeys[2] = new GradientAlphaKey(0f, 1f);
    colors.Gradient.SetKeys(colors.ColorKeys, colors.AlphaKeys);
    line.colorGradient = colors.Gradient;
  }

  bool EnsureCreated()
  {
    if (_unavailable)
    {
      return false;
    }

    if (_beamMaterial == null)
    {
      _beamMaterial = LineFactory.CreateMaterial(GlowTextures.Beam);
      if (_beamMaterial == null)
      {
        // A failed beam material is latched so creation is not retried every frame.
        _unavailable = true;
        return false;
      }
    }

    if (_flareMaterial == null)
    {
      _flareMaterial = LineFactory.CreateMaterial(GlowTextures.Dot);
    }

    if (_glow == null)
    {
      _glow = CreateBeam("Gravity Gloves Beam Glow", 0);
    }

    if (_core == null)
    {
      _core = CreateBeam("Gravity Gloves Beam Core", 1);
    }

    if (_flare == null)
    {
      _flare = CreateFlare("Gravity Gloves Beam Flare");
    }

    // The light lines are optional: without their material the beam
    // draws without them.
    if (_lightMaterial == null && !_lightUnavailable)
    {
      _lightMaterial = GlowMaterials.CreateAdditive(false);
      // Latched too, so a missing additive material is tried only once for all beams.
      _lightUnavailable = _lightMaterial == null;
    }

    if (_lightMaterial != null)
    {
      if (_light is null)
      {
        _light = CreateLight("Gravity Gloves Beam Light", 3);
      }

      if (_hot is null)
      {
        _hot = CreateLight("Gravity Gloves Beam Light Core", 4);
      }
    }

    // The light lines are not required for the beam to draw.
    return _glow != null && _core != null && _flare != null;
  }

  static LineRenderer CreateLight(string name, int sortingOrder)
  {
    LineRenderer line = LineFactory.Create(name, Points, _lightMaterial);
    if (line == null)
    {
      return null;
    }

    line.widthCurve = BeamWidth();
    line.sortingOrder = sortingOrder;

    return line;
  }

  LineRenderer CreateBeam(string name, int sortingOrder)
  {
    LineRenderer line = LineFactory.Create(name, Points, _beamMaterial);
    if (line == null)
    {
      return null;
    }

    line.textureMode = LineTextureMode.Tile;
    line.widthCurve = BeamWidth();
    line.sortingOrder = sortingOrder;
    return line;
  }

  static LineRenderer CreateFlare(string name)
  {
    LineRenderer line = LineFactory.Create(name, 2, _flareMaterial);
    if (line == null)
    {
      return null;
    }

    line.numCapVertices = 0;
    line.sortingOrder = 2;

    return line;
  }

  /// <summary>
  /// One curve is shared by every beam and light line: full width at the hand, 0.65 at 35%, 0.06 at
  /// the end.
  /// </summary>
  static AnimationCurve BeamWidth()
  {
    if (_beamWidth != null)
    {
      return _beamWidth;
    }

    _beamWidth = new AnimationCurve();
    _beamWidth.AddKey(0f, 1f);
    _beamWidth.AddKey(0.35f, 0.65f);
    _beamWidth.AddKey(1f, 0.06f);
    return _beamWidth;
  }

  sealed class LineColors
  {
    public readonly Gradient Gradient = new();
    /// <summary>
    /// Key arrays are kept per line so each frame's gradient update reuses them instead of
    /// allocating.
    /// </summary>
    public readonly Il2CppStructArray<GradientColorKey> ColorKeys = new(2);
    public readonly Il2CppStructArray<GradientAlphaKey> AlphaKeys = new(3);
  }
}
