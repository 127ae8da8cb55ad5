/*
 * Defines the mod's settings, stores them as MelonLoader preferences and shows them as BoneLib
 * menu pages. Settings.Init must run first: it creates the preferences category and one entry for
 * each setting in All. Until then, any Value read, menu AddTo, Reset or Save uses a null entry or
 * category and throws. SettingsMenu.Create then builds the page tree and calls AddTo once for each
 * place a setting is listed, so a setting shown on two pages owns two menu controls. Changing a
 * control writes the entry, saves the whole category and pushes the stored value back to every
 * control of that setting, while ResetAll writes defaults the same way and saves once at the end.
 */
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace GravityGloves
{
    // Every setting of the mod, with its label, its default and the range it can be set to. This is
    // the only place the defaults live.
    internal static class Settings
    {
        /// <summary>
        /// A fixed value rather than a setting. It isn't in All, so it gets no preferences entry or
        /// menu control, and ResetAll never touches it.
        /// </summary>
        public const float MinRange = 0.5f;

        /// <summary>
        /// Null until Init runs. Save uses it with the null-forgiving operator, so saving before
        /// Init throws, and so does any control change, since that calls Save.
        /// </summary>
        private static MelonPreferences_Category? _category;

        /// <summary>
        /// Creates the category and registers every setting in All with it. It must run before
        /// SettingsMenu.Create, because building the menu reads each setting's Value, and that
        /// reads the entry created here.
        /// </summary>
        public static void Init()
        {
            // The first argument is the category's identifier in the preferences file and the
            // second its display name. Changing the identifier means values already saved under
            // the old one are no longer read.
            _category = MelonPreferences.CreateCategory("GravityGloves", "Gravity Gloves");
            foreach (Setting setting in All)
            {
                // Each setting keeps the entry it gets here. A setting declared but left out of
                // All would never get one and would throw on its first Value read.
                setting.CreateEntry(_category);
            }
        }

        public static void Save()
        {
            // false writes the file without printing a line each time a setting changes.
            _category!.SaveToFile(false);
        }

        /// <summary>
        /// Puts every setting in All back to its default and refreshes all of their menu controls,
        /// then writes the file once. Reset itself doesn't save, so without the Save call at the
        /// end the defaults would stay in memory only until something else saved the category.
        /// </summary>
        public static void ResetAll()
        {
            foreach (Setting setting in All)
            {
                setting.Reset();
            }

            Save();
        }

        /// <summary>
        /// The constructor arguments are, in order: preferences key, menu label, default, minimum,
        /// maximum, menu step and tooltip. Here the control moves in 1 m steps between 2 and 30,
        /// starting at 15.
        /// </summary>
        public static readonly FloatSetting MaxRange = new(
            "MaxRange", "Max range (m)", 15f, 2f, 30f, 1f,
            "How far away an object can be and still get selected.");

        /// <summary>
        /// Whole degrees from 2 to 45. A value outside that range in the preferences file is
        /// clamped by Value, so a hand-edited 60 reads as 45.
        /// </summary>
        public static readonly IntSetting ConeAngle = new(
            "ConeAngle", "Cone angle (deg)", 11, 2, 45, 1,
            "How far off your aim an object can be and still get selected.");

        public static readonly IntSetting ViewAngle = new(
            "ViewAngle", "View angle (deg)", 140, 60, 360, 10,
            "Only objects within this angle of where you're looking can be selected, so nothing behind "
            + "you or out of view gets picked. 140 is a little wider than what a headset shows, 360 is "
            + "all around you.");

        /// <summary>
        /// Zero is the minimum and a valid value, and the control moves in 0.05 s steps up to 1 s.
        /// </summary>
        public static readonly FloatSetting TargetStickiness = new(
            "TargetStickiness", "Target stickiness (s)", 0.2f, 0f, 1f, 0.05f,
            "How long the selection stays on an object after you aim away, so it doesn't flicker.");

        public static readonly FloatSetting MinMass = new(
            "MinMass", "Min object mass (kg)", 0.3f, 0f, 5f, 0.1f,
            "Lighter things are ignored, like shell casings and debris. Anything you can grab, like ammo, always counts.");

        public static readonly FloatSetting MaxMass = new(
            "MaxMass", "Max object mass (kg)", 50f, 1f, 100f, 1f,
            "Heavier objects are ignored. BONELAB's own force pull still works on them.");

        public static readonly IntSetting ItemPriority = new(
            "ItemPriority", "Item priority (%)", 50, 0, 100, 10,
            "How strongly guns, weapons and ammo win over other objects near your aim, so a gun on a "
            + "crate gets picked instead of the crate.");

        public static readonly EnumSetting<AimSource> AimFrom = new(
            "AimFrom", "Aim from", AimSource.Hand,
            "Arm aims along the line from your shoulder through your palm. Hand aims where the controller points.");

        public static readonly IntSetting AimPitch = new(
            "AimPitch", "Aim pitch (deg)", 0, -90, 90, 5,
            "Tilt the aim cone up (positive) or down (negative).");

        public static readonly IntSetting AimYaw = new(
            "AimYaw", "Aim yaw (deg)", 5, -90, 90, 5,
            "Turn the aim cone outward (positive) or inward (negative).");

        public static readonly BoolSetting Glow = new(
            "Glow", "Glow", true,
            "Make the selected object glow, more strongly when it's locked or flying.");

        /// <summary>
        /// The default equals the maximum, 300, so from a fresh install this control can only be
        /// turned down.
        /// </summary>
        public static readonly IntSetting GlowIntensity = new(
            "GlowIntensity", "Glow intensity (%)", 300, 10, 300, 10,
            "How strongly the selected object glows.");

        public static readonly IntSetting GlowInFlight = new(
            "GlowInFlight", "Glow in flight (%)", 70, 0, 100, 10,
            "How far through its flight a pulled object keeps glowing. The glow fades out gradually and is gone "
            + "by this point. 100% fades out just as it reaches your hand, 0% stops it at the flick.");

        /// <summary>
        /// Stored under the key "LineMode", not the field's name. The key is what the saved value
        /// is found by, so renaming the field keeps a saved choice, but changing the key drops it
        /// back to Locked.
        /// </summary>
        public static readonly EnumSetting<BeamMode> Beam = new(
            "LineMode", "Line", BeamMode.Locked,
            "When to draw the line from the object toward your hand. Locked shows it while you're holding "
            + "the button on an object, like Half-Life: Alyx. Always shows it whenever something is selected.");

        public static readonly IntSetting BeamLength = new(
            "BeamLength", "Line length (%)", 65, 10, 100, 5,
            "How far the line reaches from the object toward your hand, fading out at its end. 50% stops around the middle.");

        public static readonly IntSetting LineThickness = new(
            "LineThickness", "Line thickness (%)", 130, 50, 400, 10,
            "How thick the line is, compared with the original thin line.");

        public static readonly IntSetting LineOpacity = new(
            "LineOpacity", "Line opacity (%)", 300, 20, 300, 10,
            "How solid the line looks, compared with the original. Above 100% the faint parts get stronger.");

        public static readonly IntSetting LineGlow = new(
            "LineGlow", "Line glow (%)", 190, 0, 300, 10,
            "Light added along the line, the same kind of glow as on the selected object. 0% leaves only the plain line.");

        public static readonly IntSetting LineStiffness = new(
            "LineStiffness", "Line stiffness (%)", 30, 0, 100, 10,
            "How long the line stays straight when you point away from the object, like in Half-Life: Alyx. "
            + "At 100% it only starts to bend once you point 45 degrees away. 0% bends it as soon as you point "
            + "away.");

        public static readonly IntSetting LineGripResponse = new(
            "LineGripResponse", "Line grip response (%)", 100, 0, 100, 5,
            "How much the line's strength follows how hard you squeeze. At 100% a light squeeze gives a "
            + "faint line and a full squeeze a strong one. 0% keeps it the same.");

        public static readonly FloatSetting LineRetractTime = new(
            "LineRetractTime", "Line retract time (s)", 0.12f, 0f, 0.5f, 0.02f,
            "When you flick, the line shoots back into the object over this time, with a flash of the flare "
            + "as it goes in. 0 makes it vanish at once.");

        public static readonly IntSetting LineFlare = new(
            "LineFlare", "Line flare (%)", 40, 0, 200, 10,
            "The bright spot where the line leaves the object. At 0% the line fades in softly from the object. "
            + "100% gives it a solid, rounded start with a glow around it, and 200% makes that glow bigger.");

        /// <summary>
        /// In steps of 10 the control offers 36 hues, from 0 to 350. 360 isn't offered, as it would
        /// be the same hue as 0.
        /// </summary>
        public static readonly IntSetting ColourHue = new(
            "ColourHue", "Colour hue (deg)", 30, 0, 350, 10,
            "The colour of the line, the glow and the sparks. 30 is Alyx orange, 60 yellow, 120 green, "
            + "180 cyan, 220 blue, 280 purple, 330 pink and 0 red.");

        public static readonly IntSetting ColourSaturation = new(
            "ColourSaturation", "Colour saturation (%)", 100, 0, 100, 10,
            "How strong the colour is. 0% is white.");

        public static readonly EnumSetting<GlowShader> GlowStyle = new(
            "GlowStyle", "Glow style", GlowShader.Additive,
            "Experimental. Standard tints the object with a see-through copy. Additive adds light instead, "
            + "like a real glow. Hologram borrows the game's hologram shader, the one the plank gun is drawn "
            + "with, once something that uses it has been spawned.");

        public static readonly IntSetting Sparks = new(
            "Sparks", "Sparks (%)", 25, 0, 200, 25,
            "Experimental. Sparks drift along the line toward your hand while you hold the lock. 0% turns them off.");

        /// <summary>
        /// Stored under "FlickAngularSpeed" rather than the field's name. The range is 100 to 1000
        /// in steps of 25, with a default of 400.
        /// </summary>
        public static readonly IntSetting FlickSpeed = new(
            "FlickAngularSpeed", "Flick speed (deg/s)", 400, 100, 1000, 25,
            "How fast you have to flick your wrist up to pull the object.");

        public static readonly IntSetting DirectionTolerance = new(
            "DirectionTolerance", "Direction tolerance (deg)", 60, 10, 90, 5,
            "How far a flick can twist away from straight up and still count.");

        public static readonly EnumSetting<InputButton> Input = new(
            "InputButton", "Input button", InputButton.Grip,
            "Hold this while pointing at an object to lock onto it. Either means grip or trigger.");

        public static readonly FloatSetting Cooldown = new(
            "Cooldown", "Cooldown (s)", 0.5f, 0f, 1f, 0.05f,
            "Wait after a pull before the glove can lock onto something again.");

        public static readonly FloatSetting FlightTime = new(
            "FlightTime", "Flight time (s)", 0.45f, 0.2f, 1.5f, 0.05f,
            "Base time for a pulled object to reach your hand. Lower is snappier.");

        public static readonly IntSetting ExtraTimePerMetre = new(
            "ExtraTimePerMetre", "Extra time per metre (ms)", 40, 0, 100, 5,
            "Added flight time for each metre of distance, so far objects don't arrive too fast.");

        /// <summary>
        /// A float from 0 to 3 in 0.1 steps, so 31 positions, with the default of 1.1 at the
        /// eleventh step above zero.
        /// </summary>
        public static readonly FloatSetting ArcHeight = new(
            "ArcHeight", "Arc height (x)", 1.1f, 0f, 3f, 0.1f,
            "1 is a natural throw. 0 flies straight at your hand, higher values lob it.");

        public static readonly BoolSetting AvoidObstacles = new(
            "AvoidObstacles", "Avoid obstacles", true,
            "Check the arc for walls, door frames and ceilings when you flick, and fly lower or higher if it would hit one.");

        public static readonly IntSetting Weight = new(
            "Weight", "Weight (%)", 70, 0, 200, 10,
            "How much heavier objects fly slower and lower, and land harder in your hand. Things up to 3 kg, "
            + "like guns, aren't affected. At 100% something of 30 kg takes 1.6 times as long and arcs about "
            + "half as high. 0% makes everything fly the same.");

        public static readonly IntSetting HandPrediction = new(
            "HandPrediction", "Hand prediction (%)", 0, 0, 100, 10,
            "When you're moving, aim where your hand will be when the object arrives. Only with hand tracking "
            + "and slowdown both off: otherwise the object moves with you anyway.");

        public static readonly IntSetting HandTracking = new(
            "HandTracking", "Hand tracking (%)", 100, 0, 100, 10,
            "How much the object steers toward your hand if you move it during the flight. It ignores quick "
            + "movements at first and gets more accurate as it gets closer.");

        public static readonly IntSetting TrackingStart = new(
            "TrackingStart", "Tracking starts at (%)", 30, 0, 90, 10,
            "How far through its flight the object starts steering toward your hand. Before that it keeps "
            + "to its arc, so the swing of the flick itself isn't followed. From there the steering eases in "
            + "to full strength at your hand, so it homes in at the end, like Half-Life: Alyx.");

        /// <summary>
        /// The default is the minimum, 0 m, and the range stops at 1 m in 0.05 m steps.
        /// </summary>
        public static readonly FloatSetting TrackingStop = new(
            "TrackingStop", "Tracking stops at (m)", 0f, 0f, 1f, 0.05f,
            "Stop steering toward your hand once the object is this close, so you can still move your hand out of the way.");

        public static readonly IntSetting SlowdownStart = new(
            "SlowdownStart", "Slowdown starts at (%)", 70, 0, 95, 5,
            "How far through its flight the object starts slowing down. 50% means halfway.");

        public static readonly IntSetting SlowdownAmount = new(
            "SlowdownAmount", "Slowdown amount (%)", 30, 0, 90, 10,
            "How much slower the object is when it reaches your hand. 0% turns the slowdown off.");

        public static readonly FloatSetting FloatTime = new(
            "FloatTime", "Float time (s)", 0.05f, 0f, 2f, 0.05f,
            "As in Half-Life: Alyx, a pulled object slows to a stop as it reaches your hand and floats there "
            + "weightless for this long before it falls, so it's easy to catch. Objects from far away come in "
            + "too fast to stop and carry on past. 0 turns it off.");

        /// <summary>
        /// The default and the maximum are both 0.5 s, and the minimum is one step, 0.05 s. Because
        /// Value clamps, this setting never reads as zero.
        /// </summary>
        public static readonly FloatSetting FloatBrakeTime = new(
            "FloatBrakeTime", "Float brake time (s)", 0.5f, 0.05f, 0.5f, 0.05f,
            "How long a pulled object takes to slow to a stop at your hand before it floats. Longer is softer, "
            + "and it starts slowing further out.");

        public static readonly IntSetting FloatFollow = new(
            "FloatFollow", "Float follow (%)", 50, 0, 100, 10,
            "How much a floating object follows your hand when you move it, a little behind. 0% leaves it "
            + "where it stopped, 100% keeps it in front of your hand. Hand tracking only steers the flight "
            + "before that.");

        public static readonly FloatSetting FloatStopSpeed = new(
            "FloatStopSpeed", "Float stops up to (m/s)", 4f, 0.5f, 20f, 0.5f,
            "The fastest an object can arrive and still stop to float at your hand. Faster ones, usually "
            + "pulled from further away, only slow down and carry on past. With the default flight time, an "
            + "object pulled from 2 m away arrives at about 4 m/s.");

        public static readonly FloatSetting PullAgainAfter = new(
            "PullAgainAfter", "Pull again after (s)", 0.25f, 0f, 2f, 0.05f,
            "How long after a pulled object reaches your hand (after its float, if it floats) before you can lock onto it and pull it again, if you didn't catch it.");

        public static readonly FloatSetting GrabAssist = new(
            "GrabAssist", "Grab assist (m)", 0.4f, 0f, 1f, 0.05f,
            "Start a grab while a pulled object is this close to your hand and you'll catch it. 0 turns it off.");

        public static readonly BoolSetting BatchAmmo = new(
            "BatchAmmo", "Batch ammo", true,
            "Ammo pickups lying close together are selected and pulled together, and picking up one collects them all.");

        public static readonly FloatSetting BatchRadius = new(
            "BatchRadius", "Batch radius (m)", 0.5f, 0.1f, 2f, 0.1f,
            "How close other ammo pickups have to be to the selected one to join its batch.");

        public static readonly IntSetting FollowHand = new(
            "FollowHand", "Follow hand rotation (%)", 20, 0, 100, 10,
            "Objects that can't be turned to fit your hand, like ones without a grip, turn as you turn your "
            + "hand during the flight. 100% copies your hand's rotation exactly.");

        public static readonly BoolSetting Sound = new(
            "Sound", "Sound", true,
            "Play the glove's sounds.");

        /// <summary>
        /// Stored under "SoundVolume". It goes up to 200% in 10% steps, so it can be set to twice
        /// the 100% level.
        /// </summary>
        public static readonly IntSetting Volume = new(
            "SoundVolume", "Volume (%)", 60, 0, 200, 10,
            "Volume of all the glove's sounds.");

        public static readonly IntSetting LockHum = new(
            "LockHum", "Lock hum (%)", 10, 0, 200, 10,
            "A hum while you hold the lock on an object, getting louder as you squeeze. 0% turns it off.");

        public static readonly IntSetting LockVibration = new(
            "LockVibration", "Lock vibration (%)", 10, 0, 200, 10,
            "A light vibration while you hold the lock on an object, getting stronger as you squeeze. "
            + "0% turns it off.");

        public static readonly IntSetting CatchThump = new(
            "CatchThump", "Catch thump (%)", 40, 0, 200, 10,
            "A thump and a vibration when a pulled object lands in your hand. Heavy objects land harder (see "
            + "Weight on the Flight page). 0% turns it off.");

        public static readonly IntSetting FlightWhoosh = new(
            "FlightWhoosh", "Flight whoosh (%)", 40, 0, 200, 10,
            "A whoosh that comes from the flying object, so you hear it coming toward you. 0% turns it off.");

        public static readonly IntSetting HapticStrength = new(
            "HapticStrength", "Haptic strength (%)", 90, 0, 100, 10,
            "Strength of all the glove's controller vibrations.");

        public static readonly IntSetting ReachTick = new(
            "ReachTick", "In reach tick (%)", 200, 0, 400, 10,
            "A tap when an object you pulled comes close enough to grab with your hand, like in Half-Life: "
            + "Alyx. 0% turns it off.");

        public static readonly IntSetting ReachTickLength = new(
            "ReachTickLength", "In reach tick length (ms)", 150, 10, 300, 10,
            "How long the in reach tick lasts.");

        public static readonly IntSetting PocketHum = new(
            "PocketHum", "Pocket hum (%)", 100, 0, 200, 10,
            "A slight vibration while something you hold is at a wrist pocket, ready to go in, or while you "
            + "reach into a full one. 0% turns it off.");

        /// <summary>
        /// Stored under "PocketWrists". AddTo is called for it from two pages, Quick settings and
        /// Wrist pockets.
        /// </summary>
        public static readonly EnumSetting<HandChoice> WristPockets = new(
            "PocketWrists", "Wrist pockets", HandChoice.Both,
            "Which wrists have a pocket: both, only the left or right, or none. Turning one off drops what's "
            + "in it beside it. As in Half-Life: Alyx, each wrist has a pocket for one object. Let go of an "
            + "object at the pocket on your other wrist to put it away, and a see-through copy shows there in "
            + "miniature. Reach for a full pocket with an open hand and the copy moves into your hand. Grab to "
            + "take the object out. Bring another object to a full pocket to swap: the one inside moves out "
            + "beside the pocket and drops when you let go of the new one.");

        public static readonly EnumSetting<PocketMount> PocketFollows = new(
            "PocketFollows", "Pocket follows", PocketMount.Forearm,
            "Hand keeps the pocket in one place on your hand, so it moves when you bend or turn your wrist. "
            + "Forearm keeps it on your forearm like a watch, so moving your hand doesn't move it.");

        public static readonly BoolSetting PocketKeep = new(
            "PocketKeep", "Keep between levels", true,
            "What's in your wrist pockets comes along to the next level: the object itself, with its magazine "
            + "and ammo, whether you found it in the level or spawned it. If the game removes it anyway, "
            + "something spawned from a crate is spawned again.");

        public static readonly BoolSetting PocketFacesYou = new(
            "PocketFacesYou", "Pocket faces you", true,
            "Like in Half-Life: Alyx, the pocket turns to face your eyes, and toward your hand or the "
            + "object when you reach in or bring something to it. It's drawn over your arm, so it never "
            + "disappears into it. Off keeps it flat on your wrist, turned by the rotation and tilt settings.");

        public static readonly BoolSetting PocketPassThrough = new(
            "PocketPassThrough", "Pass through your body", true,
            "Something you take out of a pocket that comes out inside your arm or body passes through that "
            + "part of you, your hands included, instead of being shoved by it, until it's out of it. Then "
            + "it bumps into you as usual.");

        public static readonly IntSetting PocketEffect = new(
            "PocketEffect", "Pull-in effect (%)", 100, 0, 200, 25,
            "Sparks drawn into a pocket while something is at it, and a burst as it goes in. 0% turns them off.");

        public static readonly FloatSetting PocketReach = new(
            "PocketReach", "Put-in reach (m)", 0.09f, 0.03f, 0.3f, 0.01f,
            "How close an object you're holding has to be to a pocket to go in, straight out from its face. "
            + "From the side it's less (see Side reach).");

        public static readonly FloatSetting PocketTakeReach = new(
            "PocketTakeReach", "Take-out reach (m)", 0.17f, 0.03f, 0.3f, 0.01f,
            "How close your open hand has to be to a full pocket to take what's in it, straight out from its "
            + "face. From the side it's less (see Side reach).");

        public static readonly IntSetting PocketSideReach = new(
            "PocketSideReach", "Side reach (%)", 30, 10, 100, 10,
            "How much of the reach is left coming at a pocket from the side, so it reaches out like a cone "
            + "from the wrist instead of a ball. Less makes the pocket easier to miss when you reach for "
            + "something else on your arm, like the body log. 100% is the same all round.");

        public static readonly IntSetting PocketMaxSize = new(
            "PocketMaxSize", "Pocket max size (cm)", 60, 10, 300, 10,
            "The biggest object a pocket takes, by its longest side, apart from weapons: guns and melee "
            + "weapons always fit, whatever their size.");

        public static readonly IntSetting PocketAlong = new(
            "PocketAlong", "Pocket position (cm)", 8, -20, 30, 1,
            "How far up your forearm the pocket sits, from the wrist toward the elbow. Negative moves it "
            + "onto the back of your hand.");

        public static readonly IntSetting PocketHeight = new(
            "PocketHeight", "Pocket height (cm)", 4, -10, 15, 1,
            "How far out from the middle of your wrist the pocket sits, on the back of the wrist. "
            + "Negative moves it to the palm side.");

        public static readonly IntSetting PocketSide = new(
            "PocketSide", "Pocket sideways (cm)", 1, -15, 15, 1,
            "Moves the pocket sideways across your wrist. Positive is toward your thumb.");

        public static readonly IntSetting PocketRoll = new(
            "PocketRoll", "Pocket rotation (deg)", 55, -180, 180, 5,
            "Turns the pocket around your wrist, or your hand, keeping it facing out. "
            + "Positive turns it toward your thumb.");

        public static readonly IntSetting PocketTilt = new(
            "PocketTilt", "Pocket tilt (deg)", 0, -90, 90, 5,
            "Tilts the pocket's face toward your fingers (positive) or your elbow, without moving it.");

        public static readonly IntSetting PocketMiniature = new(
            "PocketMiniature", "Miniature size (cm)", 6, 2, 15, 1,
            "How big the copy of a stored object is in its pocket, by its longest side.");

        public static readonly IntSetting PocketPreview = new(
            "PocketPreview", "See-through strength (%)", 120, 10, 200, 10,
            "How strongly the see-through copy of a stored object shows: in its pocket, in your hand when "
            + "you reach for it, and beside the pocket when you're about to swap it.");

        /// <summary>
        /// Steps of 25 from 25 to 400 give 16 positions, and the default of 50 is the second.
        /// </summary>
        public static readonly IntSetting RingThickness = new(
            "RingThickness", "Ring thickness (%)", 50, 25, 400, 25,
            "How thick the pocket's ring is, its bright line and the glow around it.");

        public static readonly IntSetting RingOpacity = new(
            "RingOpacity", "Ring opacity (%)", 180, 0, 200, 10,
            "How strongly the ring's bright line shows. 0% leaves only its glow.");

        public static readonly IntSetting RingGlow = new(
            "RingGlow", "Ring glow (%)", 100, 0, 300, 25,
            "The soft glow around the ring. Above 100% it also spreads wider. 0% turns it off.");

        public static readonly IntSetting RingSize = new(
            "RingSize", "Ring size (%)", 100, 50, 200, 10,
            "How big the ring is. It still grows when something can go in. Only the look: how close things "
            + "have to be is the reach.");

        public static readonly BoolSetting PocketOwnColour = new(
            "PocketOwnColour", "Own colour", false,
            "Give the pockets their own colour below: the ring, the see-through copy and the sparks. Off, "
            + "they use the glove's colour from the Look page.");

        public static readonly IntSetting PocketHue = new(
            "PocketHue", "Pocket hue (deg)", 170, 0, 350, 10,
            "The pockets' colour, with Own colour on. 30 is Alyx orange, 60 yellow, 120 green, 180 cyan, "
            + "220 blue, 280 purple, 330 pink and 0 red.");

        public static readonly IntSetting PocketSaturation = new(
            "PocketSaturation", "Pocket saturation (%)", 100, 0, 100, 10,
            "How strong the pockets' colour is, with Own colour on. 0% is white.");

        /// <summary>
        /// Listed on both the Quick settings and General pages, so its AddTo runs twice.
        /// </summary>
        public static readonly EnumSetting<HandChoice> Gloves = new(
            "Gloves", "Gloves", HandChoice.Both,
            "Which hands have a gravity glove: both, only the left or right, or none.");

        public static readonly BoolSetting ScaleWithAvatar = new(
            "ScaleWithAvatar", "Scale with avatar", false,
            "Scale the distances (max range, grab assist reach and where tracking stops) with your avatar's "
            + "height, so they feel the same on small and big avatars.");

        /// <summary>
        /// Also listed on both Quick settings and General.
        /// </summary>
        public static readonly BoolSetting DebugView = new(
            "DebugView", "Debug view", false,
            "Show the aim cone and range, and the planned path of pulled objects.");

        /// <summary>
        /// Static fields are initialised in text order, so this array must stay below every setting
        /// it lists. Placed above them, it would be filled with nulls and Init would throw. It
        /// decides which settings get an entry in Init and which ResetAll restores, so a new
        /// setting has to be added here as well as declared.
        /// </summary>
        private static readonly Setting[] All =
        {
            MaxRange, ConeAngle, ViewAngle, TargetStickiness, MinMass, MaxMass, ItemPriority,
            AimFrom, AimPitch, AimYaw,
            Glow, GlowIntensity, GlowInFlight, Beam, BeamLength, LineThickness, LineOpacity, LineGlow,
            LineStiffness, LineGripResponse, LineRetractTime, LineFlare,
            ColourHue, ColourSaturation, GlowStyle, Sparks,
            FlickSpeed, DirectionTolerance, Input,
            Cooldown, FlightTime, ExtraTimePerMetre, ArcHeight, AvoidObstacles, Weight, HandPrediction,
            HandTracking, TrackingStart, TrackingStop, SlowdownStart, SlowdownAmount,
            FloatTime, FloatBrakeTime, FloatFollow, FloatStopSpeed, PullAgainAfter, GrabAssist,
            BatchAmmo, BatchRadius, FollowHand,
            Sound, Volume, LockHum, LockVibration, CatchThump, FlightWhoosh, HapticStrength, ReachTick,
            ReachTickLength, PocketHum,
            WristPockets, PocketKeep, PocketPassThrough, PocketFacesYou, PocketEffect, PocketFollows,
            PocketReach, PocketTakeReach, PocketSideReach, PocketMaxSize, PocketAlong, PocketHeight,
            PocketSide, PocketRoll, PocketTilt, PocketMiniature, PocketPreview,
            RingThickness, RingOpacity, RingGlow, RingSize, PocketOwnColour, PocketHue, PocketSaturation,
            Gloves, ScaleWithAvatar, DebugView
        };
    }

    // The submenu and its settings, built once when the menu is set up.
    internal static class SettingsMenu
    {
        /// <summary>
        /// Builds the whole menu tree under BoneLib's root page. It has to run after Settings.Init,
        /// since each AddTo reads the setting's current Value to start its control at.
        /// </summary>
        public static void Create()
        {
            // This tint is passed straight to BoneLib for the mod's top page. Every subpage made
            // by AddGroup is created white instead.
            Page root = Page.Root.CreatePage("Gravity Gloves", new Color(1f, 0.55f, 0.15f));

            // The settings most people will want to change, together at the top.
            AddReset(AddGroup(root, "Quick settings", Settings.Gloves, Settings.MaxRange,
                Settings.MaxMass, Settings.WristPockets, Settings.PocketFollows,
                Settings.PocketMaxSize, Settings.DebugView));

            // MaxRange and MaxMass already appear in Quick settings. Adding them here gives each a
            // second control, and their Show call keeps the two in step when either one changes.
            AddGroup(root, "Aiming", Settings.MaxRange, Settings.ConeAngle, Settings.ViewAngle,
                Settings.TargetStickiness, Settings.MinMass, Settings.MaxMass, Settings.ItemPriority,
                Settings.AimFrom, Settings.AimPitch, Settings.AimYaw,
                Settings.BatchAmmo, Settings.BatchRadius);

            AddGroup(root, "Flick", Settings.FlickSpeed, Settings.DirectionTolerance,
                Settings.Input, Settings.Cooldown);

            AddGroup(root, "Flight", Settings.FlightTime, Settings.ExtraTimePerMetre,
                Settings.ArcHeight, Settings.AvoidObstacles, Settings.Weight, Settings.HandPrediction,
                Settings.FollowHand);

            AddGroup(root, "Arrival and catch", Settings.HandTracking, Settings.TrackingStart,
                Settings.TrackingStop, Settings.SlowdownStart,
                Settings.SlowdownAmount, Settings.FloatTime, Settings.FloatBrakeTime,
                Settings.FloatFollow, Settings.FloatStopSpeed, Settings.PullAgainAfter, Settings.GrabAssist);

            // The pocket's placement and look, on pages of their own, since there's so much of it.
            Page pockets = AddGroup(root, "Wrist pockets",
                Settings.WristPockets, Settings.PocketKeep, Settings.PocketReach,
                Settings.PocketTakeReach, Settings.PocketSideReach, Settings.PocketMaxSize,
                Settings.PocketPassThrough);
            // Passing the returned Wrist pockets page as the parent nests Placement and Look one
            // level below it instead of on the root page.
            AddGroup(pockets, "Placement", Settings.PocketFollows, Settings.PocketFacesYou,
                Settings.PocketAlong,
                Settings.PocketHeight, Settings.PocketSide, Settings.PocketRoll, Settings.PocketTilt);
            AddGroup(pockets, "Look", Settings.RingThickness, Settings.RingOpacity, Settings.RingGlow,
                Settings.RingSize, Settings.PocketOwnColour,
                Settings.PocketHue, Settings.PocketSaturation, Settings.PocketMiniature,
                Settings.PocketPreview, Settings.PocketEffect);

            // The returned page is kept only so that Advanced can be nested under Look.
            Page look = AddGroup(root, "Look", Settings.Glow, Settings.GlowIntensity,
                Settings.GlowInFlight, Settings.Beam, Settings.BeamLength, Settings.LineThickness,
                Settings.LineOpacity, Settings.LineGlow, Settings.LineStiffness,
                Settings.ColourHue, Settings.ColourSaturation);
            AddGroup(look, "Advanced", Settings.LineGripResponse, Settings.LineRetractTime,
                Settings.LineFlare, Settings.GlowStyle, Settings.Sparks);

            AddGroup(root, "Sound and haptics", Settings.Sound, Settings.Volume,
                Settings.LockHum, Settings.CatchThump, Settings.FlightWhoosh, Settings.HapticStrength,
                Settings.LockVibration, Settings.ReachTick, Settings.ReachTickLength,
                Settings.PocketHum);

            // The small ones, with the reset at the bottom of the page where it's out of the way.
            AddReset(AddGroup(root, "General", Settings.Gloves, Settings.ScaleWithAvatar,
                Settings.DebugView));
        }

        /// <summary>
        /// Adds a button that runs Settings.ResetAll to the given page. It is called on pages
        /// AddGroup has already filled, so the button comes after their settings. Both buttons, on
        /// Quick settings and General, reset every setting, not only the ones on their own page.
        /// </summary>
        private static void AddReset(Page page)
        {
            page.CreateFunction("Reset to defaults", Color.red, Settings.ResetAll)
                .SetTooltip("Put every Gravity Gloves setting back to its default.");
        }

        /// <summary>
        /// Creates one white subpage under parent and adds a control for each setting given, in
        /// argument order, which is the order they show on the page. The page is returned so
        /// callers can nest further pages under it or add a reset button.
        /// </summary>
        private static Page AddGroup(Page parent, string name, params Setting[] settings)
        {
            Page page = parent.CreatePage(name, Color.white);
            foreach (Setting setting in settings)
            {
                setting.AddTo(page);
            }

            return page;
        }
    }

    /// <summary>
    /// Base for a setting that is both a MelonLoader preferences entry and one or more BoneLib menu
    /// controls. Subclasses keep their own entry and control list, while this class holds the
    /// shared text and the guard used when syncing controls.
    /// </summary>
    internal abstract class Setting
    {
        /// <summary>
        /// True while Show is running its loop. It makes any nested Show on the same setting return
        /// at once, for example if assigning a control's Value runs that control's change callback
        /// again.
        /// </summary>
        private bool _showing;

        protected Setting(string id, string name, string tooltip)
        {
            Id = id;
            Name = name;
            Tooltip = tooltip;
        }

        /// <summary>
        /// Id is the preferences key. Name serves as both the entry's display name and the menu
        /// label, and Tooltip is given to both as well.
        /// </summary>
        protected string Id { get; }
        protected string Name { get; }
        protected string Tooltip { get; }
        /// <summary>
        /// Called from Settings.Init. In the subclasses shown here, AddTo, Reset and Value all use
        /// the entry it creates, so it has to come first.
        /// </summary>
        public abstract void CreateEntry(MelonPreferences_Category category);
        /// <summary>
        /// Can be called once per page. Each call adds another control for the same setting.
        /// </summary>
        public abstract void AddTo(Page page);
        /// <summary>
        /// In the subclasses shown here, this writes the default to the entry and refreshes the
        /// controls, but does not save.
        /// </summary>
        public abstract void Reset();

        // Run 'show' for each element that showed up here, but not for the change that was just
        // typed in one of them, since that already shows the value.
        protected void Show<TElement>(List<TElement> elements, Action<TElement> show)
        {
            // A nested call made while the loop below is running returns at once, so refreshing
            // controls can't start another refresh of the same setting.
            if (_showing)
            {
                return;
            }

            _showing = true;
            try
            {
                // The loop covers every control in the list, including the one whose change
                // started the refresh, so that one is also set to the stored value.
                foreach (TElement element in elements)
                {
                    show(element);
                }
            }
            finally
            {
                // Cleared in finally so that an exception thrown by one show call doesn't leave
                // the flag set and block every later refresh of this setting.
                _showing = false;
            }
        }
    }

    /// <summary>
    /// A float setting shown as a stepped number control. The entry can hold any float, for example
    /// from a hand-edited file, but reads go through Value, which clamps it into range.
    /// </summary>
    internal sealed class FloatSetting : Setting
    {
        /// <summary>
        /// One control for each AddTo call, in the order they were added.
        /// </summary>
        private readonly List<FloatElement> _elements = new();
        private readonly float _default;
        private readonly float _min;
        private readonly float _max;
        private readonly float _step;
        /// <summary>
        /// Null until CreateEntry runs.
        /// </summary>
        private MelonPreferences_Entry<float>? _entry;

        public FloatSetting(string id, string name, float defaultValue, float min, float max, float step, string tooltip)
            : base(id, name, tooltip)
        {
            _default = defaultValue;
            _min = min;
            _max = max;
            _step = step;
        }

        /// <summary>
        /// Clamps on every read without writing back, so an out-of-range stored value stays in the
        /// file until the control changes it. For MaxRange, a stored 50 reads as 30.
        /// </summary>
        public float Value => Mathf.Clamp(_entry!.Value, _min, _max);

        public override void CreateEntry(MelonPreferences_Category category)
        {
            // If the preferences file already has a value under this Id, the entry takes it. The
            // default only fills a missing value.
            _entry = category.CreateEntry(Id, _default, Name, Tooltip);
        }

        public override void AddTo(Page page)
        {
            // The control starts at the clamped Value, and the lambda runs each time the user
            // changes it.
            FloatElement element = page.CreateFloat(Name, Color.white, Value, _step, _min, _max, value =>
            {
                // Rounding to three decimals keeps float error from building up in the stored
                // value, such as a sum of 0.05 steps landing a tiny amount off 0.15.
                _entry!.Value = (float)Math.Round(value, 3);
                // Every change saves the whole category at once rather than waiting for a later
                // save.
                Settings.Save();
                // Every control of this setting, on every page, is set from the rounded and
                // clamped stored value, so they all agree after an edit.
                Show(_elements, other => other.Value = Value);
            });
            element.SetTooltip(Tooltip);
            _elements.Add(element);
        }

        public override void Reset()
        {
            // Writes the default straight to the entry without going through the control's
            // callback, so no rounding and no save happen here. ResetAll saves afterwards.
            _entry!.Value = _default;
            Show(_elements, element => element.Value = _default);
        }
    }

    /// <summary>
    /// Built the same way as FloatSetting but for whole numbers, clamping with Math.Clamp on read
    /// and not rounding on write.
    /// </summary>
    internal sealed class IntSetting : Setting
    {
        private readonly List<IntElement> _elements = new();
        private readonly int _default;
        private readonly int _min;
        private readonly int _max;
        private readonly int _step;
        private MelonPreferences_Entry<int>? _entry;

        public IntSetting(string id, string name, int defaultValue, int min, int max, int step, string tooltip)
            : base(id, name, tooltip)
        {
            _default = defaultValue;
            _min = min;
            _max = max;
            _step = step;
        }

        /// <summary>
        /// For example, a stored LineOpacity of 500 reads as 300, and -5 reads as 20.
        /// </summary>
        public int Value => Math.Clamp(_entry!.Value, _min, _max);

        public override void CreateEntry(MelonPreferences_Category category)
        {
            _entry = category.CreateEntry(Id, _default, Name, Tooltip);
        }

        public override void AddTo(Page page)
        {
            IntElement element = page.CreateInt(Name, Color.white, Value, _step, _min, _max, value =>
            {
                // Whole values need no rounding, so the control's value is stored as given.
                _entry!.Value = value;
                Settings.Save();
                // As in FloatSetting, each control of this setting, the edited one included, is
                // set from the clamped stored value.
                Show(_elements, other => other.Value = Value);
            });
            element.SetTooltip(Tooltip);
            _elements.Add(element);
        }

        public override void Reset()
        {
            _entry!.Value = _default;
            // This refreshes the controls without saving. A Reset call made outside ResetAll
            // leaves the old value in the file until the next save.
            Show(_elements, element => element.Value = _default);
        }
    }
}
