/*
 * Runs two storage pockets, one on each wrist, from a per-frame Update. Each frame TryPlace builds
 * every pocket's position and axes from the wrist joint or the palm, then UpdateHand reads each
 * hand's grip curl to either store what that hand lets go of at the opposite wrist's pocket, or
 * take the stored object back out into it. Draw then renders the light rings and the ghost copy.
 * Storing runs through PutAway, which records poses, copies the look, freezes, hides and can lift
 * entities out of the level; ShowEntities reverses that. Pending follow-up lists are polled at the
 * start of Update, and Clear hands contents over to the next level, where SpawnCarried can rebuild
 * them.
 */
using MelonLoader;
using BoneLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;

namespace GravityGloves
{
    // Small storage pockets on the outside of each wrist: a ring of light just
    // above the wrist, and what you put in it sits there until you pull it out
    // again with the other hand.
    //
    // Let go of something while the other hand holds it at a pocket and it goes
    // in; grip at the pocket with an empty hand and it comes back out into that
    // hand.
    //
    // What goes into a pocket is hidden and frozen rather than destroyed, so it
    // can be taken back out intact.
    internal static partial class WristPockets
    {
        /// <summary>
        /// Prefix for the names of created objects, for example "Gravity Gloves Pocket Left Glow"
        /// for the left pocket's glow ring and "Gravity Gloves Pocket Copy" for a ghost.
        /// </summary>
        private const string PocketName = "Gravity Gloves Pocket";

        // Grip curl at which a hand counts as gripping, and below which it lets
        // go again.
        private const float PressThreshold = 0.6f;
        /// <summary>
        /// The gap between the two thresholds is hysteresis. UpdateHand compares the curl against
        /// 0.35 while the grip is held and against 0.6 while it is not. A curl resting at 0.5
        /// therefore keeps whichever state it already had, instead of flickering between pressed
        /// and released every frame.
        /// </summary>
        private const float ReleaseThreshold = 0.35f;

        // The light ring. Radii in metres, before the ring-size setting is applied.
        private const float EmptyRadius = 0.030f;
        /// <summary>
        /// Draw picks OpenRadius while a held object is at the pocket, FullRadius while something
        /// is stored, and EmptyRadius otherwise. Each is multiplied by avatar scale and RingSize
        /// percent, so an open ring at scale 1 and 100% is 5.5 cm across the radius.
        /// </summary>
        private const float FullRadius = 0.035f;
        private const float OpenRadius = 0.055f;

        // Two rings rather than one bright line: a thin core that is itself the
        // edge, plus a wider, dimmer duplicate behind it for the glow. Widths in
        // metres.
        private const float CoreWidth = 0.0030f;
        /// <summary>
        /// Both widths are multiplied by the RingThickness setting and avatar scale. The glow width
        /// is also multiplied by a spread factor that grows once the glow setting passes 100%.
        /// </summary>
        private const float GlowWidth = 0.0120f;

        // Both rings are polylines through this many points.
        private const int RingPoints = 32;

        // Rate the ring settles at, per second, whichever way it is moving.
        private const float RingResponse = 12f;

        // How fast the flash fades after something goes in or comes out.
        private const float FlashDecay = 3.0f;

        // How long the shown copy takes to get from one place to another: the
        // pocket, your hand, or beside the pocket.
        private const float MoveTime = 0.15f;

        // How long what you put away takes to get from where you let go of it to
        // the pocket.
        private const float AbsorbTime = 0.25f;

        // How visible the copy is in the pocket, in your hand and beside the
        // pocket.
        private const float PocketAlpha = 0.55f;
        private const float HandAlpha = 0.4f;
        private const float SwapAlpha = 0.35f;
        /// <summary>
        /// Degrees per second the miniature turns about the ring's face axis in PlaceGhost; the
        /// angle is unscaled time times 25.
        /// </summary>
        private const float MiniatureSpin = 25f;
        /// <summary>
        /// Distance in metres, times avatar scale, that the miniature sits out from the ring's
        /// centre along its face.
        /// </summary>
        private const float MiniatureLift = 0.01f;
        /// <summary>
        /// Extra sideways space in metres, times avatar scale, that SwapGeometry leaves between the
        /// pocket centre and the side of something set down beside it.
        /// </summary>
        private const float SwapGap = 0.05f;
        /// <summary>
        /// When no usable wrist joint is found, TryPlace takes the wrist point as the palm moved 8
        /// cm back along the hand's forward axis.
        /// </summary>
        private const float FallbackWristToPalm = 0.08f;
        /// <summary>
        /// A joint anchor counts as the wrist only if it lies between 2 and 20 cm from the palm;
        /// otherwise the palm fallback is used.
        /// </summary>
        private const float MinWristToPalm = 0.02f;
        private const float MaxWristToPalm = 0.2f;
        /// <summary>
        /// Seconds between searches for a wrist joint while none is cached, so the component search
        /// does not run every frame.
        /// </summary>
        private const float JointSearchInterval = 2f;
        /// <summary>
        /// While a hand is already reaching, its take reach is multiplied by 1.25. With a 10 cm
        /// reach, reaching starts inside 10 cm but only stops beyond 12.5 cm.
        /// </summary>
        private const float ReachHysteresis = 1.25f;
        /// <summary>
        /// How far, in metres times avatar scale, the held object's nearest surface point may sit
        /// behind the ring's plane and still count as at the pocket. At scale 1, 1.5 cm behind
        /// counts; 3 cm does not.
        /// </summary>
        private const float UndersideMargin = 0.02f;
        /// <summary>
        /// Seconds a hold with no usable grip must last before NoteHeld traces it once; grabs that
        /// are only part-way through stay quiet.
        /// </summary>
        private const float NoGripLogDelay = 0.5f;
        /// <summary>
        /// Seconds during which an identical refusal message is not logged again.
        /// </summary>
        private const float RefusalRepeat = 30f;
        /// <summary>
        /// SwapPose moves the set-down spot outward 2 cm at a time, up to 30 steps, so it goes at
        /// most 60 cm at avatar scale 1. The overlap box is padded by 1 cm on every side.
        /// </summary>
        private const float SwapStep = 0.02f;
        private const float SwapClearance = 0.01f;
        private const int MaxSwapSteps = 30;
        /// <summary>
        /// Seconds after something comes out before CheckOutings looks at whether it is still
        /// stuck.
        /// </summary>
        private const float OutingCheckDelay = 0.4f;
        /// <summary>
        /// A host that has moved less than 1 cm from where it came out still counts as stuck.
        /// </summary>
        private const float StuckDistance = 0.01f;
        /// <summary>
        /// Sparks per second in the stream at 100% effect strength. Each spark's flight time is
        /// PullInTime times a random 0.7 to 1.3, and a burst at 100% has 24 sparks.
        /// </summary>
        private const float PullInRate = 30f;
        private const float PullInTime = 0.3f;
        private const int PullInBurstCount = 24;
        /// <summary>
        /// After Clear, a carried item waits 1.5 s before its respawn is asked for. It is given up
        /// 10 s after asking if nothing appears. It is spawned 3 m above the head and put back 0.1
        /// s after it appears.
        /// </summary>
        private const float RespawnDelay = 1.5f;
        private const float RespawnTimeout = 10f;
        private const float RespawnHeight = 3f;
        private const float RespawnSettleTime = 0.1f;
        /// <summary>
        /// Rate per second at which the ring's face turns toward a new direction when it faces the
        /// player.
        /// </summary>
        private const float FaceResponse = 10f;
        /// <summary>
        /// Time constant, in seconds, for smoothing how far out the beside-the-pocket ghost sits.
        /// </summary>
        private const float ClearingSmoothing = 0.1f;
        /// <summary>
        /// If a Teleport leaves the host more than 2 cm from the pose it was sent to, TryTake sets
        /// the transforms directly.
        /// </summary>
        private const float MaxTeleportError = 0.02f;
        /// <summary>
        /// Seconds after something comes out before RestoreCulling puts back its earlier cull
        /// prevention.
        /// </summary>
        private const float CullRestoreDelay = 2f;

        /// <summary>
        /// Barcodes that KeepsCrate has answered true for; Clear empties it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> KeptCrates = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// The last refusal message and when it was logged. LogUnstorable shares these across both
        /// hands and all objects, to drop repeats.
        /// </summary>
        private static string _lastRefusal;
        private static float _lastRefusalTime;

        /// <summary>
        /// One point buffer shared by both rings of both pockets. Draw fills it and SetRing hands
        /// it to each ring right away, before the next pocket refills it.
        /// </summary>
        private static Il2CppStructArray<Vector3> _ringPoints;
        /// <summary>
        /// The ring material is made once. The tried flag stops further attempts if creating it
        /// gave null, and rings are then made with a null material.
        /// </summary>
        private static Material _ringMaterial;
        private static bool _ringMaterialTried;
        /// <summary>
        /// Whether the ring material is currently set to draw on top; UpdateFace calls DrawOnTop
        /// only when the setting differs from this.
        /// </summary>
        private static bool _ringOnTop;
        private static bool _loggedLevelScene;

        // Everything that has ever been in a pocket, and what came along from
        // another level in one, by entity pointer.
        private static readonly System.Collections.Generic.HashSet<nint> EverPocketed = new System.Collections.Generic.HashSet<nint>();
        private static readonly System.Collections.Generic.HashSet<nint> CameAlong = new System.Collections.Generic.HashSet<nint>();

        // Things just taken out of a pocket, checked on a moment later in case
        // they are still frozen where they came out.
        private static readonly System.Collections.Generic.List<Outing> Outings =
            new System.Collections.Generic.List<Outing>();

        // When to look again at something taken out, in seconds after it came
        // out, in case the game has hidden, culled or switched it off again.
        private static readonly float[] WatchTimes = { 0.5f, 2.5f, 6f, 12f };
        /// <summary>
        /// Each entry is the item, its index into WatchTimes, and the unscaled time it is next due.
        /// </summary>
        private static readonly System.Collections.Generic.List<(Stored, int, float)> Watches =
            new System.Collections.Generic.List<(Stored, int, float)>();

        /// <summary>
        /// Index 0 is the left wrist's pocket and 1 the right's. Each is reached into by the
        /// opposite hand.
        /// </summary>
        private static readonly Pocket[] Pockets = { new Pocket(), new Pocket() };

        /// <summary>
        /// Index is the hand, 0 left and 1 right. Hand i stores into and takes from Pockets[1 - i].
        /// </summary>
        private static readonly HandState[] Hands = { new HandState(), new HandState() };

        // Entities taken out of a pocket, with whether they were kept from being
        // culled before, and when to put that back.
        private static readonly System.Collections.Generic.List<(MarrowEntity, bool, float)> CullRestores =
            new System.Collections.Generic.List<(MarrowEntity, bool, float)>();

        /// <summary>
        /// Compares native pointers, so a different wrapper for the same entity still matches.
        /// Being in a pocket now takes precedence over having come along, which in turn takes
        /// precedence over having been pocketed. It returns null for an entity never seen in a
        /// pocket.
        /// </summary>
        public static string HistoryOf(MarrowEntity entity)
        {
            nint pointer = entity.Pointer;
            for (int i = 0; i < 2; i++)
            {
                Stored item = Pockets[i].Item;
                if (item == null) continue;

                foreach (MarrowEntity stored in item.Entities)
                {
                    if (stored != null && stored.Pointer == pointer)
                        return "in the " + SideOf(i) + " pocket";
                }
            }

            if (CameAlong.Contains(pointer)) return "came along from another level in a pocket";
            if (!EverPocketed.Contains(pointer)) return null;
            return "has been in a pocket";
        }

        /// <summary>
        /// True while the hand is reaching into a pocket, or still gripping after taking something
        /// out of one.
        /// </summary>
        public static bool IsBusy(int hand)
        {
            return Hands[hand].Reaching || Hands[hand].Took;
        }

        /// <summary>
        /// Maps a game Hand to its index by native pointer. A null hand, or one matching neither
        /// player hand, is never blocked.
        /// </summary>
        public static bool Blocks(Hand hand)
        {
            if (hand == null) return false;

            Hand left = Player.LeftHand;
            Hand right = Player.RightHand;
            if (left != null && left.Pointer == hand.Pointer) return IsBusy(0);
            return right != null && right.Pointer == hand.Pointer && IsBusy(1);
        }

        public static void Update()
        {
            // The deferred lists are serviced first and are only walked when they hold entries.
            // They run even when pockets are off or the rig is missing.
            if (CullRestores.Count > 0) RestoreCulling();
            if (Watches.Count > 0) WatchOutings();
            if (Outings.Count > 0) CheckOutings();

            Hand left = Player.LeftHand;
            Hand right = Player.RightHand;
            BaseController leftController = Player.LeftController;
            BaseController rightController = Player.RightController;
            HandChoice choice = Settings.WristPockets.Value;
            bool enabled = choice != HandChoice.Off;

            // Turning the setting off drops both pockets' contents back into the world. A missing
            // hand or controller, as while the rig is being built, keeps the contents; the rings
            // are still hidden, because Draw sees no frame.
            if (!enabled || left == null || right == null || leftController == null || rightController == null)
            {
                if (!enabled) EmptyAll();
                for (int i = 0; i < 2; i++)
                {
                    // Hover is unlocked before the hand state is reset, since LockHover only acts
                    // when the requested state differs from HoverLocked.
                    LockHover(Hands[i], HandAt(i), false);
                    Hands[i].Reaching = false;
                    Hands[i].Took = false;
                    Hands[i].Holding = null;
                    Pockets[i].HasFrame = false;
                    Draw(Pockets[i], i);
                }
                return;
            }

            // Both frames are computed even if the setting turns one pocket off; the loop below
            // then clears that pocket.
            Pockets[0].HasFrame = TryPlace(Pockets[0], 0, left, leftController);
            Pockets[1].HasFrame = TryPlace(Pockets[1], 1, right, rightController);
            for (int i = 0; i < 2; i++)
            {
                // A pocket the setting excludes is emptied into the world, and anything waiting to
                // be respawned for it is dropped.
                if (!HandChoices.Has(choice, i == 1))
                {
                    Empty(i);
                    Pockets[i].Carried = null;
                    Pockets[i].HasFrame = false;
                }
                // Open and Swapping describe only the current frame. They are reset here and set
                // again by UpdateHand only for a hand holding something at the pocket.
                Pockets[i].Open = false;
                Pockets[i].Swapping = false;
            }

            // One snapshot of what is held serves both hands, so each hand's release check sees
            // the same state.
            HeldObjects held = HeldObjects.Read();
            UpdateHand(0, left, leftController, held);
            UpdateHand(1, right, rightController, held);
            for (int i = 0; i < 2; i++)
            {
                // The stored item is checked before drawing, so a destroyed or revived item loses
                // its ghost in the same frame.
                CheckStillThere(Pockets[i], i);
                if (Pockets[i].Carried != null) SpawnCarried(Pockets[i], i);
                Draw(Pockets[i], i);
            }
        }

        // Spawns again, for the pocket, what was in it when the last level went,
        // and puts it back in once it is there.
        private static void SpawnCarried(Pocket pocket, int wrist)
        {
            // A small state machine: wait for SpawnAfter, ask for the spawn, wait for the new
            // object, then put it back once RespawnSettleTime has passed.
            Carried carried = pocket.Carried;
            float now = Time.unscaledTime;
            // If the pocket already holds something, the carried item is dropped rather than
            // spawned on top of it.
            if (pocket.Item != null)
            {
                pocket.Carried = null;
                return;
            }

            if (carried.Spawned != null)
            {
                if (now >= carried.PutBackAt) PutBackCarried(pocket, wrist, carried, carried.Spawned);
                return;
            }

            // While waiting, the pool is also searched for a new instance, so the spawn is noticed
            // even if the callback never runs. With nothing found after RespawnTimeout, the
            // respawn is abandoned.
            if (carried.Spawning)
            {
                GameObject found = NewInPool(carried);
                if (found != null)
                {
                    carried.Spawned = found;
                    carried.PutBackAt = now + RespawnSettleTime;
                    return;
                }
                if (now > carried.GiveUpAt) pocket.Carried = null;
                return;
            }

            // The pocket needs a frame and the player a head, since the spawn point is taken from
            // the head.
            if (now < carried.SpawnAfter || !pocket.HasFrame || Player.Head == null) return;

            carried.Spawning = true;
            carried.GiveUpAt = now + RespawnTimeout;
            // Takes a snapshot of the pool's live instances before spawning, so NewInPool can tell
            // which one is new.
            carried.PooleesBefore = PooleesOf(carried.Barcode);
            Vector3 position = Player.Head.position + Vector3.up * RespawnHeight;
            try
            {
                HelperMethods.SpawnCrate(carried.Barcode, position, Quaternion.identity, Vector3.one, true, spawned =>
                {
                    // The callback compares by reference. If the pocket's Carried has since been
                    // replaced or cleared, for example by another level change, a late spawn is
                    // ignored.
                    if (pocket.Carried != carried || spawned == null) return;
                    carried.Spawned = spawned;
                    carried.PutBackAt = Time.unscaledTime + RespawnSettleTime;
                }, null);
            }
            catch (System.Exception ex)
            {
                Mod.Log.Error($"Couldn't spawn {carried.Name} again for the {SideOf(wrist)} pocket: {ex.Message}");
                pocket.Carried = null;
            }
        }

        private static void PutBackCarried(Pocket pocket, int wrist, Carried carried, GameObject spawned)
        {
            // Carried is cleared first, so a put-back that fails or returns early is not retried
            // every frame.
            pocket.Carried = null;
            try
            {
                // The entity is looked for above the spawned object first, then below it.
                MarrowEntity entity = spawned != null ? spawned.GetComponentInParent<MarrowEntity>() : null;
                if (entity == null && spawned != null) entity = spawned.GetComponentInChildren<MarrowEntity>();
                if (entity == null) return;

                Transform root = entity.transform;
                Transform hostTransform = FindPath(root, carried.HostPath);
                Rigidbody host = hostTransform != null ? hostTransform.GetComponent<Rigidbody>() : null;
                // The host is found by the recorded path from the entity root. If that fails, the
                // first Rigidbody under the entity is used. The grip has no such fallback.
                if (host == null) host = entity.GetComponentInChildren<Rigidbody>();

                Transform gripTransform = FindPath(root, carried.GripPath);
                Grip grip = gripTransform != null ? gripTransform.GetComponent<Grip>() : null;
                Target target = host != null ? TargetCache.Get(host) : null;
                if (target == null || grip == null) return;
                if (pocket.Item != null) return;

                // Passing true makes PutAway skip the absorb animation. The released frame is the
                // host's current pose, high above the head.
                PutAway(pocket, wrist, target, grip, host, carried.HostInHand, Frame.Of(host.transform), true);
            }
            catch (System.Exception ex)
            {
                Mod.Log.Error($"Couldn't put {carried.Name} back in the {SideOf(wrist)} pocket: {ex}");
            }
        }

        /// <summary>
        /// A linear search of the spawner's barcode-to-pool map by ID string. Any exception while
        /// reading it gives null.
        /// </summary>
        private static Pool PoolOf(string barcode)
        {
            try
            {
                AssetSpawner spawner = AssetSpawner._instance;
                if (spawner == null || spawner._barcodeToPool == null) return null;

                foreach (var pair in spawner._barcodeToPool)
                {
                    if (pair.Key != null && pair.Key.ID == barcode) return pair.Value;
                }
            }
            catch (System.Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// With no pool, the snapshot is empty, so every instance found later counts as new.
        /// </summary>
        private static System.Collections.Generic.HashSet<nint> PooleesOf(string barcode)
        {
            var poolees = new System.Collections.Generic.HashSet<nint>();
            Pool pool = PoolOf(barcode);
            if (pool == null || pool._spawned == null) return poolees;

            foreach (Poolee poolee in pool._spawned)
            {
                if (poolee != null) poolees.Add(poolee.Pointer);
            }
            return poolees;
        }

        // Something in the crate's pool that was not there when the spawn was
        // asked for.
        private static GameObject NewInPool(Carried carried)
        {
            // Returns the first live instance whose pointer was not in the snapshot; if the
            // snapshot is null, any instance counts.
            Pool pool = PoolOf(carried.Barcode);
            if (pool == null || pool._spawned == null) return null;

            foreach (Poolee poolee in pool._spawned)
            {
                if (poolee == null) continue;
                if (carried.PooleesBefore == null || !carried.PooleesBefore.Contains(poolee.Pointer)) return poolee.gameObject;
            }
            return null;
        }

        private static string SpawnDiagnosis(Carried carried)
        {
            try
            {
                AssetSpawner spawner = AssetSpawner._instance;
                if (spawner == null) return "the game's spawner wasn't there";

                Pool pool = PoolOf(carried.Barcode);
                if (pool == null) return $"no pool for it among the spawner's {spawner._poolList?.Count ?? 0}";

                string template = pool._hasTemplateObject ? "loaded" : pool._isTemplateLoading ? "loading" : "not loaded";
                return $"its pool has {pool._spawned?.Count ?? 0} out and {pool._despawned?.Count ?? 0} waiting, " + $"template {template}";
            }
            catch (System.Exception ex)
            {
                return "couldn't look: " + ex.Message;
            }
        }

        /// <summary>
        /// Pairs with PathFrom. A null path finds nothing, an empty path means the root itself, and
        /// anything else is looked up relative to the root.
        /// </summary>
        private static Transform FindPath(Transform root, string path)
        {
            if (path == null) return null;
            return path.Length != 0 ? root.Find(path) : root;
        }

        /// <summary>
        /// Walks up from the child collecting names, then reverses them. For root/A/B/Grip this
        /// gives "A/B/Grip". The child being the root gives "", and a child outside the root gives
        /// null.
        /// </summary>
        private static string PathFrom(Transform root, Transform child)
        {
            var names = new System.Collections.Generic.List<string>();
            for (Transform current = child; current != null; current = current.parent)
            {
                if (current.Pointer == root.Pointer)
                {
                    names.Reverse();
                    return string.Join("/", names);
                }
                names.Add(current.name);
            }
            return null;
        }

        /// <summary>
        /// True when any live entity in either pocket was spawned from this barcode; the barcode is
        /// then also recorded in KeptCrates. A null or empty barcode is always false.
        /// </summary>
        public static bool KeepsCrate(string barcode)
        {
            if (string.IsNullOrEmpty(barcode)) return false;

            try
            {
                for (int i = 0; i < 2; i++)
                {
                    Stored item = Pockets[i].Item;
                    if (item == null) continue;

                    foreach (MarrowEntity entity in item.Entities)
                    {
                        if (entity != null && !entity.IsDestroyed && BarcodeOf(entity) == barcode)
                        {
                            KeptCrates.Add(barcode);
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Mod.Log.Warning("Couldn't check whether a pocket needs the crate " + barcode + ": " + ex.Message);
            }
            return false;
        }

        private static (int missing, int total) MissingMeshes(GameObject root)
        {
            if (root == null) return (0, 0);

            int missing = 0;
            int total = 0;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                total++;
                if (filter.sharedMesh == null) missing++;
            }
            foreach (SkinnedMeshRenderer skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                total++;
                if (skinned.sharedMesh == null) missing++;
            }
            return (missing, total);
        }

        private static string MeshNote(string what, GameObject root)
        {
            (int missing, int total) = MissingMeshes(root);
            if (missing <= 0) return "";
            return $", {what} missing {missing} of {total} meshes";
        }

        /// <summary>
        /// Follows the poolee to its spawnable crate and then to the barcode ID. Any null link, an
        /// empty ID or an exception gives null, and an item with no barcode cannot be respawned by
        /// Clear.
        /// </summary>
        private static string BarcodeOf(MarrowEntity entity)
        {
            try
            {
                Poolee poolee = entity._poolee;
                Il2CppSLZ.Marrow.Warehouse.SpawnableCrate crate = poolee != null ? poolee.SpawnableCrate : null;
                Il2CppSLZ.Marrow.Warehouse.Barcode code = crate != null ? crate.Barcode : null;
                string id = code != null ? code.ID : null;
                return string.IsNullOrEmpty(id) ? null : id;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        // On leaving a level: what is intact goes along, the rest is noted so it
        // can be spawned again if pockets keep their contents.
        public static void Clear()
        {
            for (int i = 0; i < 2; i++)
            {
                Pocket pocket = Pockets[i];
                // An item that is still hidden and alive stays in the pocket, flagged as having
                // crossed a level. Its entities are recorded, and references to destroyed objects
                // are cut from it.
                if (pocket.Item != null && IsIntact(pocket.Item, out _))
                {
                    Stored item = pocket.Item;
                    item.CrossedLevel = true;
                    foreach (MarrowEntity entity in item.Entities)
                    {
                        if (entity != null) CameAlong.Add(entity.Pointer);
                    }
                    DropDeadReferences(item);
                    MarrowEntity first = item.Entities.Count > 0 ? item.Entities[0] : null;
                    SpawnGunScreen.CameAlong(first != null ? first.gameObject : null);
                    // Resetting Placement makes the next PlaceGhost call see a change only if the
                    // ghost is shown somewhere else, which starts a fresh move from its current
                    // pose.
                    item.Placement = Placement.Pocket;
                }
                else if (pocket.Item != null)
                {
                    Stored item = pocket.Item;
                    // A lost item is only remembered for respawning when pockets keep their
                    // contents and the item had a barcode.
                    if (Settings.PocketKeep.Value && item.Barcode != null)
                    {
                        pocket.Carried = new Carried
                        {
                            Name = item.Target.Name,
                            Barcode = item.Barcode,
                            GripPath = item.GripPath,
                            HostPath = item.HostPath,
                            HostInHand = item.HostInHand
                        };
                    }
                    DestroyVisuals(item);
                    pocket.Item = null;
                }

                // Every carried item, new or left over from an earlier level change, restarts its
                // spawn 1.5 s from now. Spawning is reset so an interrupted spawn is asked for
                // again.
                if (pocket.Carried != null)
                {
                    pocket.Carried.Spawning = false;
                    pocket.Carried.SpawnAfter = Time.unscaledTime + RespawnDelay;
                }
                // The cached joint belongs to the old rig, so the next frame searches for it again
                // at once.
                pocket.WristJoint = null;
                pocket.NextJointSearch = 0f;
                // Hover is unlocked on the real hand before the state is replaced, since a new
                // HandState starts unlocked and would not unlock it later.
                LockHover(Hands[i], HandAt(i), false);
                Hands[i] = new HandState();
            }
            // The pending lists refer to objects from the level that went, so they are dropped.
            CullRestores.Clear();
            Outings.Clear();
            Watches.Clear();
            PlayerBody.Clear();
            KeptCrates.Clear();
        }

        private static void UpdateHand(int index, Hand hand, BaseController controller, HeldObjects held)
        {
            HandState state = Hands[index];
            // A hand uses the pocket on the other wrist: the left hand, index 0, uses Pockets[1]
            // on the right wrist.
            int wrist = 1 - index;
            Pocket pocket = Pockets[wrist];
            float curl = controller.GetMiddleCurlAxis();
            // Pressed is true only on the frame the grip goes from released to held.
            bool gripHeld = state.GripHeld ? curl > ReleaseThreshold : curl >= PressThreshold;
            bool pressed = gripHeld && !state.GripHeld;
            state.GripHeld = gripHeld;
            // Took stays set until the grip is released, so a hand that has just taken something
            // cannot start reaching again while still squeezing.
            if (!gripHeld) state.Took = false;

            // Reach is for storing and takeReach for taking out. Both settings scale with the
            // avatar.
            float reach = Settings.PocketReach.Value * BodyScale.Avatar;
            float takeReach = Settings.PocketTakeReach.Value * BodyScale.Avatar;

            // A hand holding something never reaches or takes. NoteHeld decides whether the held
            // object is at the pocket. The first frame it is there ticks the controller, later
            // frames hum, and a stream of sparks is drawn in.
            if (hand.HasAttachedObject())
            {
                state.Reaching = false;
                state.Took = false;
                LockHover(state, hand, false);
                bool wasAtPocket = state.AtPocket;
                NoteHeld(state, hand, HandAt(wrist), pocket, reach);
                if (state.AtPocket)
                {
                    pocket.Open = true;
                    pocket.Swapping = pocket.Item != null;
                    if (!wasAtPocket)
                        Feedback.Tick(controller);
                    else
                        Feedback.PocketHum(index, controller);
                    PullInStream(pocket, state.Holding);
                }
                return;
            }

            // Holding still being set while the hand holds nothing means the hand let go since
            // last frame. The object is stored only if it was at a framed pocket, is still alive,
            // and no other hand holds it.
            if (state.Holding != null)
            {
                Target target = state.Holding;
                if (state.AtPocket && pocket.HasFrame && target.IsAlive && !held.Contains(target))
                {
                    // Evict always leaves the pocket empty, so after a swap the new object goes
                    // in.
                    if (pocket.Item != null) Evict(pocket, wrist, target);
                    if (pocket.Item == null) Store(pocket, wrist, controller, state);
                }
                state.Holding = null;
                state.AtPocket = false;
                state.Checked = null;
                state.CheckedHost = null;
                state.NoGripSince = -1f;
                state.LoggedNoGrip = false;
            }

            Vector3 palm = GloveHand.PalmPosition(hand);
            float range = state.Reaching ? takeReach * ReachHysteresis : takeReach;
            bool inReach = pocket.HasFrame && Vector3.Distance(palm, pocket.Center) <= ReachToward(pocket, palm, range);
            // WaitForLeave is set on the hand that just stored something. It only clears once the
            // palm leaves take reach, so gripping again in place does not pull the object straight
            // back out.
            if (!inReach) state.WaitForLeave = false;

            // Hovering over something grabbable stops a reach from starting, but not one already
            // under way, since hover is locked while reaching.
            bool hoversElse = !state.Reaching && HoversSomethingElse(hand);
            // Reaching needs a stored item in reach, and the grip either open or pressed this very
            // frame. A grip already closed before arriving at the pocket does not count.
            state.Reaching = pocket.Item != null && inReach && !state.WaitForLeave && !state.Took && !hoversElse && (!gripHeld || pressed);
            if (state.Reaching && pressed && TryTake(pocket, wrist, hand))
            {
                state.Reaching = false;
                state.Took = true;
                // Clearing the flag directly means the LockHover call below makes no call on the
                // hand this frame.
                state.HoverLocked = false;
            }
            if (state.Reaching) Feedback.PocketHum(index, controller);
            LockHover(state, hand, state.Reaching);
        }

        // Sparks drawn from what is held into the open pocket.
        private static void PullInStream(Pocket pocket, Target target)
        {
            // Fractional sparks build up in EffectDebt. At 100% strength and 90 frames per second,
            // each frame adds 30/90 ≈ 0.33, so one spark flies every third frame. A strength of 0
            // or less adds nothing.
            float strength = Settings.PocketEffect.Value / 100f;
            if (strength <= 0f || target == null || !target.TryGetBounds(out Bounds bounds)) return;

            pocket.EffectDebt += Time.unscaledDeltaTime * PullInRate * strength;
            Color color = Palette.Pocket(new Color(1f, 0.75f, 0.45f, 0.9f));
            while (pocket.EffectDebt >= 1f)
            {
                pocket.EffectDebt -= 1f;
                Sparks.Toward(RandomPointIn(bounds), pocket.Center, PullInTime * (0.7f + 0.6f * Sparks.RandomValue()), color);
            }
        }

        private static void PullInBurst(Pocket pocket, Target target)
        {
            float strength = Settings.PocketEffect.Value / 100f;
            if (strength <= 0f || target == null || !target.TryGetBounds(out Bounds bounds)) return;

            // At 50% strength this gives round(24 × 0.5) = 12 sparks.
            int count = Mathf.RoundToInt(PullInBurstCount * strength);
            Color color = Palette.Pocket(new Color(1f, 0.8f, 0.55f, 1f));
            for (int i = 0; i < count; i++)
            {
                Sparks.Toward(RandomPointIn(bounds), pocket.Center, AbsorbTime * (0.6f + 0.6f * Sparks.RandomValue()), color);
            }
        }

        private static Vector3 RandomPointIn(Bounds bounds)
        {
            // Each axis is a random value mapped from 0..1 to -1..1 and scaled by the half-size,
            // giving a point anywhere inside the box.
            return bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                Sparks.RandomValue() * 2f - 1f,
                Sparks.RandomValue() * 2f - 1f,
                Sparks.RandomValue() * 2f - 1f));
        }

        // Keeps the hand from hovering over other things while it reaches into
        // a pocket.
        private static void LockHover(HandState state, Hand hand, bool locked)
        {
            // Acts only on a change of state, so it can be called every frame without stacking
            // locks. The flag is updated even when there is no hand.
            if (locked == state.HoverLocked) return;

            state.HoverLocked = locked;
            if (hand == null) return;

            try
            {
                if (locked)
                {
                    // On locking, the current hover receiver is told the hover ended and the
                    // hand's reference to it is cleared, before hover is locked.
                    HandReciever receiver = hand.HoveringReceiver;
                    if (receiver != null)
                    {
                        receiver.OnHandHoverEnd(hand);
                        hand._mHoveringReceiver = null;
                    }
                    hand.HoverLock();
                }
                else
                {
                    hand.HoverUnlock();
                }
            }
            catch (System.Exception ex)
            {
                Mod.Log.Error("Couldn't " + (locked ? "lock" : "unlock") + " a hand's hover for a wrist pocket: " + ex.Message);
            }
        }

        private static void LogUnstorable(HandState state, Target target, Pocket pocket, float reach)
        {
            // Only when it is close.
            if (state.LoggedUnstorable || !IsNear(target, pocket, reach)) return;

            state.LoggedUnstorable = true;
            string message = target.Name + " won't go in a wrist pocket: " + state.Unstorable;

            float now = Time.unscaledTime;
            if (message == _lastRefusal && now - _lastRefusalTime < RefusalRepeat)
            {
                return;
            }
            _lastRefusal = message;
            _lastRefusalTime = now;
            Mod.Log.Msg(message);
        }

        // Whether something is close to this pocket.
        private static bool IsNear(Target target, Pocket pocket, float reach)
        {
            if (!pocket.HasFrame) return false;

            // Uses the point on the target's surface toward the centre, so large objects count as
            // near when their edge, not their middle, is in reach.
            Vector3 point = target.SurfacePointToward(pocket.Center);
            return Vector3.Distance(point, pocket.Center) <= ReachToward(pocket, point, reach);
        }

        // Scales the reach by direction: at full length straight out along the
        // back of the ring, shrinking to the side-reach percentage to the side
        // and to nothing straight through it.
        private static float ReachToward(Pocket pocket, Vector3 point, float reach)
        {
            // With side reach at 50%, a point straight out along Outward gets full reach and one
            // level with the ring gets half. A point straight behind gets none, and one halfway
            // behind (facing -0.5) gets 0.25. A point at the centre itself keeps full reach.
            Vector3 toPoint = point - pocket.Center;
            float distance = toPoint.magnitude;
            if (distance < 0.0001f) return reach;

            float facing = Vector3.Dot(toPoint / distance, pocket.Outward);
            float side = Settings.PocketSideReach.Value / 100f;
            float scale = facing >= 0f
                ? side + (1f - side) * facing
                : side * (1f + facing);
            return reach * scale;
        }

        // Whether the hand is hovering over something else it could grab.
        private static bool HoversSomethingElse(Hand hand)
        {
            HandReciever receiver = hand.HoveringReceiver;
            if (receiver == null) return false;

            // A sphere grip under the player's physics rig does not count as something else; every
            // other receiver does.
            Grip grip = receiver.TryCast<Grip>();
            if (grip != null
                && grip.TryCast<SphereGrip>() != null
                && grip.GetComponentInParent<PhysicsRig>() != null)
            {
                return false;
            }

            return true;
        }

        // Notes what the hand holds, by which grip and body and in which hold, and whether it is
        // at the pocket on the other wrist, so it goes in when the hand lets go of it there.
        private static void NoteHeld(HandState state, Hand hand, Hand wristHand, Pocket pocket, float reach)
        {
            // The host is the nearest Rigidbody above the grip. It must belong to the held target,
            // or there is no body the object can later be put back by.
            Target target = HeldTarget(hand);
            Grip grip = hand.AttachedReceiver != null ? hand.AttachedReceiver.TryCast<Grip>() : null;
            Rigidbody host = grip != null ? grip.GetComponentInParent<Rigidbody>() : null;
            state.AtPocket = false;
            if (target == null || host == null || !target.Contains(host))
            {
                // Nothing to store it by without a grip on one of its bodies. A grab is often only
                // part-way through, so this is only noted once it lasts.
                state.Holding = null;
                float now = Time.unscaledTime;
                if (state.NoGripSince < 0f) state.NoGripSince = now;
                else if (!state.LoggedNoGrip && now - state.NoGripSince >= NoGripLogDelay)
                {
                    state.LoggedNoGrip = true;
                    Mod.Trace((target != null ? target.Name : "Something") + " is held without a grip on it, so it can't go in a wrist pocket");
                }
                return;
            }
            state.NoGripSince = -1f;
            state.LoggedNoGrip = false;
            state.Holding = target;
            state.Grip = grip;
            state.Host = host;
            // The host's pose in the hand's local frame. TryTake uses it to put the object back in
            // the same spot in the hand, and PlaceGhost uses it to show the ghost there.
            state.HostInHand = Frame.Of(hand.transform).Inverse().Then(Frame.Of(host.transform));
            state.Hold = GripHold.Capture(grip, hand);

            // What stops it going in is found once for each object and body, when it first comes
            // near, since measuring its size takes a while.
            if (state.Checked != target || state.CheckedHost != host)
            {
                state.Checked = target;
                state.CheckedHost = host;
                state.Measured = false;
                state.Unstorable = null;
                state.LoggedUnstorable = false;
            }
            // Measuring and the pocket test only happen once the object is near this pocket.
            if (wristHand == null || !IsNear(target, pocket, reach)) return;
            if (!state.Measured)
            {
                state.Unstorable = WhyNotStorable(target, host);
                state.Measured = true;
            }
            if (state.Unstorable != null)
            {
                LogUnstorable(state, target, pocket, reach);
                return;
            }

            // Brought up from under the wrist, it would be going through the arm, not into the ring.
            Vector3 point = target.SurfacePointToward(pocket.Center);
            // The dot product is the signed distance of the surface point in front of the ring's
            // plane.
            state.AtPocket = Vector3.Dot(point - pocket.Center, pocket.Outward) >= -UndersideMargin * BodyScale.Avatar;
        }

        // Whether the entity sits below another of the item's entities in the hierarchy.
        private static bool IsUnderAnother(MarrowEntity entity, System.Collections.Generic.List<MarrowEntity> entities)
        {
            // Walks every ancestor. For example, a magazine parented under a pocketed gun counts
            // as under another, so only the gun is re-parented in MoveOutOfLevel.
            for (Transform parent = entity.transform.parent; parent != null; parent = parent.parent)
            {
                foreach (MarrowEntity other in entities)
                {
                    if (other != null && other.Pointer != entity.Pointer && other.transform.Pointer == parent.Pointer) return true;
                }
            }
            return false;
        }

        private static Target HeldTarget(Hand hand)
        {
            // Maps whatever the hand holds to the nearest Rigidbody above it, then to its cached
            // target.
            GameObject obj = Player.GetObjectInHand(hand);
            if (obj == null) return null;

            Rigidbody body = obj.GetComponentInParent<Rigidbody>();
            if (body == null) return null;

            return TargetCache.Get(body);
        }

        // What stops the held object being put in a pocket, or null when
        // nothing does.
        private static string WhyNotStorable(Target target, Rigidbody host)
        {
            // The checks run in order and the first failure is returned. The size check needs a
            // model measurement, so it comes after the cheap checks.
            MarrowEntity entity = target.Entity;
            if (target.IsOnPlayer) return "it's part of a player";
            if (entity == null) return "it isn't a game entity, so it can't be hidden";
            if (target.IsKinematic) return "it's fixed in place";

            // In metres, the setting being in cm.
            float limit = Settings.PocketMaxSize.Value / 100f * BodyScale.Value;
            string largest = null;
            // Weapons skip measuring and count as size 0, so they always pass the size check.
            float size = target.IsWeapon ? 0f : ObjectModel.MeasureSize(target, host.transform, out largest);
            if (size > limit)
                return $"it's {size * 100f:0} cm long, more than the pocket max size of {limit * 100f:0} cm (largest part {largest})";

            // A locked plug belonging to the object means it is plugged into
            // something else, like a magazine in a gun.
            foreach (AlignPlug plug in target.RootObject.GetComponentsInChildren<AlignPlug>())
            {
                if (plug == null || !plug._isLocked) continue;
                MarrowEntity owner = plug.GetComponentInParent<MarrowEntity>();
                if (owner != null && owner.Pointer == entity.Pointer) return "it's plugged into something, like a magazine in a gun";
            }

            return null;
        }

        private static void Store(Pocket pocket, int wrist, BaseController controller, HandState state)
        {
            // Uses what NoteHeld captured on the last frame the hand held the object, since the
            // hand has already let go.
            Target target = state.Holding;
            Stored item = PutAway(pocket, wrist, target, state.Grip, state.Host, state.HostInHand, Frame.Of(state.Host.transform), false);
            if (item == null) return;

            // Hold is set after PutAway, which does not take it. The storing hand must leave the
            // pocket before it can take from it.
            item.Hold = state.Hold;
            Hands[1 - wrist].WaitForLeave = true;
            Feedback.Play(FeedbackKind.Lock, controller, pocket.Center);
            PullInBurst(pocket, target);
        }

        // Hides and freezes the object: what going into a pocket is made of, so
        // putting things in has exactly one shape.
        private static Stored PutAway(Pocket pocket, int wrist, Target target, Grip grip, Rigidbody host, Frame hostInHand, Frame released, bool fromLastLevel)
        {
            // The released frame is where the host was when it was let go. The ghost starts there
            // and moves into the pocket over AbsorbTime, or at once for something coming from the
            // last level.
            Transform root = target.Entity.transform;
            Stored item = new Stored
            {
                Target = target,
                Grip = grip,
                Host = host,
                HostInHand = hostInHand,
                Barcode = BarcodeOf(target.Entity),
                GripPath = grip != null ? PathFrom(root, grip.transform) : null,
                HostPath = PathFrom(root, host.transform),
                Placement = Placement.Pocket,
                MoveStart = Time.unscaledTime,
                MoveDuration = fromLastLevel ? 0f : AbsorbTime,
                FromPosition = released.Position,
                FromRotation = released.Rotation,
                FromScale = 1f,
                FromAlpha = HandAlpha,
                GhostPosition = released.Position,
                GhostRotation = released.Rotation,
                GhostScale = 1f,
                GhostAlpha = HandAlpha
            };
            // The held entity goes first. IsIntact and others treat Entities[0] as the item
            // itself, and AddPluggedIn appends what rides along.
            item.Entities.Add(target.Entity);
            AddPluggedIn(item.Entities);
            foreach (MarrowEntity entity in item.Entities)
            {
                EverPocketed.Add(entity.Pointer);
            }
            // Each body's kinematic flag and constraints are recorded before anything is hidden,
            // so Unfreeze can put them back.
            NoteBodies(item);

            var objects = new System.Collections.Generic.List<GameObject>();
            Frame toReleased = released.Inverse();
            foreach (MarrowEntity entity in item.Entities)
            {
                objects.Add(entity.gameObject);
                // Each entity's pose relative to the released host frame. ShowEntities combines
                // these with a new host pose to place every part consistently.
                item.EntitiesInHost.Add(toReleased.Then(Frame.Of(entity.transform)));
            }

            // A failure here only loses the ghost copy; the object still goes in.
            try
            {
                item.Model = ObjectModel.Capture(target, objects, host.transform);
                item.LyingFlat = LyingFlat(item.Model.Bounds);
                item.GhostMaterial = GlowMaterials.Create(Settings.GlowStyle.Value);
                if (item.GhostMaterial != null)
                {
                    item.Ghost = item.Model.Build(PocketName + " Copy", item.GhostMaterial);
                }
            }
            catch (System.Exception ex)
            {
                Mod.Log.Warning("Couldn't copy how " + target.Name + " looks for its pocket: " + ex.Message);
            }

            try
            {
                foreach (MarrowEntity entity in item.Entities)
                {
                    StopMoving(entity);
                    // WasCullPrevented is filled in the same order as Entities, so index i in each
                    // refers to the same entity.
                    item.WasCullPrevented.Add(entity._isDisableOnCullPrevented);
                    entity.PreventDisableOnCull(true);
                    HideEntity(entity);
                }
            }
            catch (System.Exception ex)
            {
                // If hiding fails, everything is shown again where it was let go and null is
                // returned, leaving the pocket as it was.
                Mod.Log.Error($"Couldn't hide {target.Name} in a wrist pocket, so it stays out: {ex}");
                ShowEntities(item, released);
                DestroyVisuals(item);
                return null;
            }

            // Runs last, so only an item that really went in is lifted out of the level.
            MoveOutOfLevel(item);
            pocket.Item = item;
            pocket.Flash = 1f;
            return item;
        }

        // Puts what is in the pocket down beside it to make room for something
        // new.
        private static void Evict(Pocket pocket, int wrist, Target newcomer)
        {
            // An item that is no longer intact is just let go of rather than placed.
            Stored item = pocket.Item;
            if (!IsIntact(item, out string gone))
            {
                Forget(pocket, wrist, gone);
                return;
            }

            try
            {
                // A clear spot is searched for afresh. When the ghost is already shown beside the
                // pocket and its smoothed spot is itself clear, that spot is used, so the object
                // appears where its ghost was.
                Frame pose = SwapPose(pocket, item, out _);
                if (item.Placement == Placement.Beside)
                {
                    Frame shown = SwapPoseAt(pocket, item, pocket.ShownClearing, out bool clear);
                    if (clear) pose = shown;
                }
                if (item.CrossedLevel) SpawnGunScreen.Ensure(item.Target.RootObject);

                ShowEntities(item, pose);
                // Follow-up checks are scheduled for the object that came out.
                Outings.Add(new Outing { Item = item, Start = pose.Position, CheckTime = Time.unscaledTime + OutingCheckDelay });
                Watch(item);
            }
            catch (System.Exception ex)
            {
                Mod.Log.Error($"Couldn't swap {item.Target.Name} out of the {SideOf(wrist)} pocket: {ex}");
            }
            // The visuals are destroyed and the pocket emptied even if showing threw.
            DestroyVisuals(item);
            pocket.Item = null;
        }

        private static bool TryTake(Pocket pocket, int wrist, Hand hand)
        {
            Stored item = pocket.Item;
            // Only an empty hand can take.
            if (hand.HasAttachedObject()) return false;

            string where = "the " + SideOf(wrist) + " pocket";
            if (!IsIntact(item, out string gone))
            {
                Forget(pocket, wrist, gone);
                return false;
            }

            // The host goes back to the same spot in the hand it had when stored.
            Frame pose = Frame.Of(hand.transform).Then(item.HostInHand);
            try
            {
                if (item.CrossedLevel) SpawnGunScreen.Ensure(item.Target.RootObject);

                ShowEntities(item, pose);
                float error = Vector3.Distance(item.Host.transform.position, pose.Position);
                if (error > MaxTeleportError) PlaceEntities(item, pose);

                // If the object did not become active, it goes back in hidden and the take fails,
                // leaving the pocket unchanged.
                if (!item.Target.IsActive)
                {
                    HideEntities(item);
                    return false;
                }

                Rigidbody handBody = hand.rb;
                // Matching the hand's velocity stops the object lagging behind a moving hand as
                // the grab starts.
                item.Target.SetVelocity(handBody != null ? handBody.velocity : Vector3.zero, true);
                if (!GrabAssist.StartInPlace(item.Target, hand, item.Grip, item.Host, item.HostInHand, item.Hold, out _))
                {
                    HideEntities(item);
                    return false;
                }

                if (Settings.PocketPassThrough.Value) PassThrough.Begin(item.Target, item.Entities);

                Outings.Add(new Outing { Item = item, TakenBy = hand, Start = pose.Position, CheckTime = Time.unscaledTime + OutingCheckDelay });
                Watch(item);
            }
            catch (System.Exception ex)
            {
                // An exception after the object has come out still empties the pocket and returns
                // true; the object stays wherever it was placed.
                Mod.Log.Error($"Taking {item.Target.Name} out of {where} failed, so it's left where it came out: {ex}");
            }
            pocket.Flash = 1f;
            DestroyVisuals(item);
            pocket.Item = null;
            return true;
        }

        private static void EmptyAll()
        {
            for (int i = 0; i < 2; i++) Empty(i);
        }

        private static void Empty(int wrist)
        {
            Pocket pocket = Pockets[wrist];
            Stored item = pocket.Item;
            if (item == null) return;

            // An intact item is set down beside the pocket, or at its ghost's last pose when the
            // pocket has no frame. One that is no longer intact is only put back into its level.
            if (IsIntact(item, out _))
            {
                Frame pose = pocket.HasFrame ? SwapPose(pocket, item, out _) : new Frame(item.GhostPosition, item.GhostRotation);
                try
                {
                    ShowEntities(item, pose);
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Error($"Couldn't drop {item.Target.Name} out of the {SideOf(wrist)} pocket: {ex}");
                }
            }
            else BackIntoLevel(item);
            DestroyVisuals(item);
            pocket.Item = null;
        }

        private static void CheckStillThere(Pocket pocket, int wrist)
        {
            if (pocket.Item != null && !IsIntact(pocket.Item, out string gone))
            {
                Forget(pocket, wrist, gone);
            }
        }

        private static bool IsIntact(Stored item, out string gone)
        {
            // Only the first entity decides. Checks run in order: dead, despawned, then active
            // again. Active counts as gone, because a stored item should be switched off.
            MarrowEntity entity = item.Entities.Count > 0 ? item.Entities[0] : null;
            if (!item.Target.IsAlive || entity == null || entity.IsDestroyed)
                gone = "it was destroyed";
            else if (entity.IsDespawned)
                gone = "the game despawned it";
            else if (item.Target.IsActive)
                gone = "something brought it back out";
            else
                gone = null;
            return gone == null;
        }

        private static void Forget(Pocket pocket, int wrist, string why)
        {
            // Puts the entities back in their level's hierarchy but leaves them as they are,
            // hidden or not.
            BackIntoLevel(pocket.Item);
            DestroyVisuals(pocket.Item);
            pocket.Item = null;
        }

        // Adds what is plugged into the entities and what rides on them, so it
        // goes into the pocket with them.
        private static void AddPluggedIn(System.Collections.Generic.List<MarrowEntity> entities)
        {
            // The loop reads Count each pass, so entities added during the scan are scanned too. A
            // gun adds its magazine, and the magazine adds whatever is plugged into it.
            for (int i = 0; i < entities.Count; i++)
            {
                MarrowEntity entity = entities[i];
                foreach (Socket socket in entity.GetComponentsInChildren<Socket>())
                {
                    Plug plug = socket != null ? socket.LockedPlug : null;
                    AddOnce(entities, plug != null ? plug.GetComponentInParent<MarrowEntity>() : null);
                }

                var parasites = entity._parasites;
                if (parasites != null)
                {
                    for (int j = 0; j < parasites.Count; j++) AddOnce(entities, parasites[j]);
                }
            }
        }

        /// <summary>
        /// Compares native pointers, so the same entity is never listed twice.
        /// </summary>
        private static void AddOnce(System.Collections.Generic.List<MarrowEntity> entities, MarrowEntity entity)
        {
            if (entity == null) return;

            foreach (MarrowEntity existing in entities)
            {
                if (existing.Pointer == entity.Pointer) return;
            }
            entities.Add(entity);
        }

        private static void StopMoving(MarrowEntity entity)
        {
            var bodies = entity.Bodies;
            if (bodies == null) return;

            foreach (MarrowBody body in bodies)
            {
                // Only non-kinematic bodies have their velocities zeroed.
                if (body == null || !body.HasRigidbody) continue;
                Rigidbody rigidbody = body._rigidbody;
                if (rigidbody == null || rigidbody.isKinematic) continue;
                rigidbody.velocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }
        }

        // Whether the entity had to be switched off directly after hiding it.
        private static bool HideEntity(MarrowEntity entity)
        {
            // Hide may leave the object active. It is then switched off directly and true is
            // returned.
            entity.Hide(true, true);
            if (!entity.gameObject.activeSelf) return false;

            entity.gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Used when a take fails. Recorded cull flags and body states are kept from the first time
        /// the item went in. Pending cull restores for these entities are skipped, because
        /// RestoreCulling ignores anything back in a pocket.
        /// </summary>
        private static void HideEntities(Stored item)
        {
            foreach (MarrowEntity entity in item.Entities)
            {
                if (entity == null) continue;
                StopMoving(entity);
                entity.PreventDisableOnCull(true);
                HideEntity(entity);
            }
            MoveOutOfLevel(item);
        }

        private static void ShowEntities(Stored item, Frame hostPose)
        {
            // Dead references are cut before anything is unhidden, for items that came from
            // another level.
            if (item.CrossedLevel) DropDeadReferences(item);
            // Entities go back into their level first, so they are not left in DontDestroyOnLoad
            // after coming out.
            BackIntoLevel(item);

            for (int i = 0; i < item.Entities.Count; i++)
            {
                MarrowEntity entity = item.Entities[i];
                // Each entity is tried on its own, so one failure does not keep the rest in the
                // pocket.
                try
                {
                    if (entity == null || entity.IsDestroyed) continue;

                    entity.Hide(false, true);
                    if (!entity.gameObject.activeSelf) entity.gameObject.SetActive(true);

                    Frame pose = hostPose.Then(item.EntitiesInHost[i]);
                    entity.Teleport(pose.Position, pose.Rotation, false);
                    // An entity hidden again by HideEntities has no extra entry, so this index
                    // check guards parts added without a recorded flag.
                    if (i < item.WasCullPrevented.Count)
                    {
                        CullRestores.Add((entity, item.WasCullPrevented[i], Time.unscaledTime + CullRestoreDelay));
                    }
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Error("Couldn't bring " + (entity != null ? entity.name : "a part") + " back out of a wrist pocket: " + ex.Message);
                }
            }
            Unfreeze(item, out _);
        }

        private static void NoteBodies(Stored item)
        {
            foreach (MarrowEntity entity in item.Entities)
            {
                var bodies = entity != null ? entity.Bodies : null;
                if (bodies == null) continue;

                foreach (MarrowBody body in bodies)
                {
                    Rigidbody rigidbody = body != null && body.HasRigidbody ? body._rigidbody : null;
                    if (rigidbody != null)
                    {
                        // Stores each body with its kinematic flag and constraints as they were
                        // before going in.
                        item.Bodies.Add((rigidbody, rigidbody.isKinematic, rigidbody.constraints));
                    }
                }
            }
        }

        // Wakes what went in and puts its bodies back the way they were;
        // returns what had to be changed, or null when nothing did.
        private static string Unfreeze(Stored item, out bool changed)
        {
            // Clears hibernation and restores each body's recorded kinematic flag and constraints,
            // then wakes every body that can move. It returns a summary such as "Gun was
            // hibernating, 2 bodies were kinematic", or null when nothing differed.
            changed = false;
            var fixes = new System.Collections.Generic.List<string>();
            foreach (MarrowEntity entity in item.Entities)
            {
                if (entity == null || entity.IsDestroyed) continue;
                try
                {
                    if (entity.IsHibernating)
                    {
                        entity.ClearHibernation();
                        fixes.Add(entity.name + " was hibernating");
                    }
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Warning("Couldn't wake " + entity.name + " after a wrist pocket: " + ex.Message);
                }
            }

            int kinematic = 0;
            int frozen = 0;
            foreach ((Rigidbody body, bool wasKinematic, RigidbodyConstraints constraints) in item.Bodies)
            {
                if (body == null) continue;
                if (body.isKinematic != wasKinematic)
                {
                    body.isKinematic = wasKinematic;
                    kinematic++;
                }
                if (body.constraints != constraints)
                {
                    body.constraints = constraints;
                    frozen++;
                }
                if (!body.isKinematic) body.WakeUp();
            }
            if (kinematic > 0) fixes.Add($"{kinematic} bodies were kinematic");
            if (frozen > 0) fixes.Add($"{frozen} bodies were frozen");

            changed = fixes.Count > 0;
            if (!changed) return null;
            return string.Join(", ", fixes);
        }

        // A moment after something comes out: if nobody holds it and it has not
        // moved, it is unfrozen once more.
        private static void CheckOutings()
        {
            float now = Time.unscaledTime;
            HeldObjects held = default;
            bool heldRead = false;
            // Walks backwards so RemoveAt does not skip entries. Entries added during the pass go
            // at the end and wait for a later frame.
            for (int i = Outings.Count - 1; i >= 0; i--)
            {
                Outing outing = Outings[i];
                if (now < outing.CheckTime) continue;

                Outings.RemoveAt(i);
                Stored item = outing.Item;
                Target target = item.Target;
                if (!target.IsAlive || item.Host == null) continue;

                // The held snapshot is read at most once per pass, and only if some outing is due.
                if (!heldRead)
                {
                    held = HeldObjects.Read();
                    heldRead = true;
                }

                try
                {
                    // An outing is left alone if it is held by the hand that took it or by any
                    // hand, if it has moved more than StuckDistance, or if it was already unfrozen
                    // once.
                    if (outing.TakenBy != null && HeldObjects.KeyOf(outing.TakenBy) == target.Key) continue;
                    if (held.Contains(target)) continue;
                    if (Vector3.Distance(item.Host.position, outing.Start) > StuckDistance) continue;
                    if (outing.Freed) continue;

                    string fixes = Unfreeze(item, out _);
                    target.WakeUp();
                    if (fixes != null)
                    {
                        // If Unfreeze had to change something, one more check is scheduled, marked
                        // Freed so it does not unfreeze again.
                        Outings.Add(new Outing { Item = item, Start = item.Host.position, CheckTime = now + OutingCheckDelay, Freed = true });
                    }
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Warning("Couldn't check on " + target.Name + " after a wrist pocket: " + ex.Message);
                }
            }
        }

        private static void WatchOutings()
        {
            float now = Time.unscaledTime;
            // Same backwards walk as CheckOutings. Rescheduled entries go at the end, past the
            // current index.
            for (int i = Watches.Count - 1; i >= 0; i--)
            {
                (Stored item, int step, float due) = Watches[i];
                if (now < due) continue;

                Watches.RemoveAt(i);
                if (!item.Target.IsAlive) continue;
                // Something put back into a pocket since then is meant to be hidden, so it is not
                // revived.
                if (IsInPocket(item.Entities.Count > 0 ? item.Entities[0] : null)) continue;

                try
                {
                    var revived = new System.Collections.Generic.List<string>();
                    foreach (MarrowEntity entity in item.Entities)
                    {
                        if (entity == null || entity.IsDestroyed || entity.IsDespawned) continue;

                        var states = new System.Collections.Generic.List<string>();
                        if (entity.IsHidden) states.Add("hidden");
                        if (entity.IsCulled) states.Add("culled");
                        if (entity.IsHibernating) states.Add("hibernating");
                        if (!entity.gameObject.activeInHierarchy) states.Add("switched off");
                        if (states.Count == 0) continue;

                        revived.Add(entity.name + " " + string.Join(", ", states));
                        Revive(entity);
                    }
                    if (revived.Count > 0) Unfreeze(item, out _);
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Warning("Couldn't check on " + item.Target.Name + " after a wrist pocket: " + ex.Message);
                }

                // The next watch is due after the gap between steps. An item out at t = 0 is
                // checked near 0.5, 2.5, 6 and 12 s, and then no more.
                if (step + 1 < WatchTimes.Length)
                {
                    Watches.Add((item, step + 1, now + WatchTimes[step + 1] - WatchTimes[step]));
                }
            }
        }

        private static void Watch(Stored item)
        {
            Watches.Add((item, 0, Time.unscaledTime + WatchTimes[0]));
        }

        // Cuts an entity's references to things destroyed with the last level.
        private static int DropDeadReferences(Stored item)
        {
            // Returns how many dead references were removed across all entities. The behaviours
            // array is rebuilt without its nulls, and the lists are trimmed in place.
            int dropped = 0;
            foreach (MarrowEntity entity in item.Entities)
            {
                try
                {
                    if (entity == null || entity.IsDestroyed) continue;

                    var behaviours = entity._behaviours;
                    if (behaviours != null)
                    {
                        var alive = new System.Collections.Generic.List<Il2CppSLZ.Marrow.Utilities.MarrowBehaviour>();
                        for (int i = 0; i < behaviours.Length; i++)
                        {
                            if (behaviours[i] != null) alive.Add(behaviours[i]);
                        }
                        if (alive.Count < behaviours.Length)
                        {
                            dropped += behaviours.Length - alive.Count;
                            entity._behaviours = new Il2CppReferenceArray<Il2CppSLZ.Marrow.Utilities.MarrowBehaviour>(alive.ToArray());
                        }
                    }

                    dropped += DropDead(entity._cullables)
                        + DropDead(entity._hideables)
                        + DropDead(entity._despawnables)
                        + DropDead(entity._poseables)
                        + DropDead(entity._parasites);
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Warning("Couldn't check " + item.Target.Name + "'s references to the last level: " + ex.Message);
                }
            }
            return dropped;
        }

        private static int DropDead<T>(Il2CppSystem.Collections.Generic.List<T> list) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            // Walks from the end so RemoveAt does not shift unvisited entries. An entry is dropped
            // if it is null, or if it wraps a Unity object that Unity's overloaded == reports as
            // destroyed; "is not null" checks the reference itself.
            if (list == null) return 0;

            int dropped = 0;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                T entry = list[i];
                UnityEngine.Object unityObject = entry?.TryCast<UnityEngine.Object>();
                if (entry == null || (unityObject is not null && unityObject == null))
                {
                    list.RemoveAt(i);
                    dropped++;
                }
            }
            return dropped;
        }

        private static void Revive(MarrowEntity entity)
        {
            // Undoes only the states the entity is actually in. A culled entity keeps cull
            // prevention on and has its zone tracking restarted.
            try
            {
                if (entity.IsHidden) entity.Hide(false, true);
                if (entity.IsCulled)
                {
                    entity.PreventDisableOnCull(true);
                    RefreshZones(entity);
                }
                if (entity.IsHibernating) entity.ClearHibernation();
                if (!entity.gameObject.activeSelf) entity.gameObject.SetActive(true);
            }
            catch (System.Exception ex)
            {
                Mod.Log.Warning("Couldn't wake " + entity.name + ": " + ex.Message);
            }
        }

        private static string Describe(Stored item)
        {
            var parts = new System.Collections.Generic.List<string>();
            MarrowEntity entity = item.Entities.Count > 0 ? item.Entities[0] : null;
            if (entity != null && !entity.IsDestroyed)
            {
                var states = new System.Collections.Generic.List<string>();
                if (!entity.gameObject.activeInHierarchy) states.Add("switched off");
                if (entity.IsHidden) states.Add("hidden");
                if (entity.IsCulled) states.Add("culled");
                if (entity.IsHibernating) states.Add("hibernating");
                if (entity.IsGhosting) states.Add("ghosting");
                if (!entity.IsCollidersEnabled) states.Add("colliders off");
                parts.Add(states.Count > 0 ? "entity " + string.Join(", ", states) : "entity active");
            }

            int kinematic = 0;
            int constrained = 0;
            int asleep = 0;
            int total = 0;
            foreach ((Rigidbody body, bool _, RigidbodyConstraints _) in item.Bodies)
            {
                if (body == null) continue;
                total++;
                if (body.isKinematic) kinematic++;
                if (body.constraints != RigidbodyConstraints.None) constrained++;
                if (body.IsSleeping()) asleep++;
            }
            parts.Add($"{total} bodies: {kinematic} kinematic, {constrained} constrained, {asleep} asleep");
            return string.Join("; ", parts);
        }

        private static void RestoreCulling()
        {
            float now = Time.unscaledTime;
            // Same backwards walk as the other lists. Entities back in a pocket are skipped, since
            // they must stay hidden.
            for (int i = CullRestores.Count - 1; i >= 0; i--)
            {
                (MarrowEntity entity, bool wasPrevented, float due) = CullRestores[i];
                if (now < due) continue;

                CullRestores.RemoveAt(i);
                if (entity == null || entity.IsDestroyed || IsInPocket(entity)) continue;

                // An entity that is still culled keeps its prevention and has zones refreshed;
                // otherwise its earlier setting is put back.
                if (entity.IsCulled)
                    RefreshZones(entity);
                else
                    entity.PreventDisableOnCull(wasPrevented);
            }
        }

        private static void RefreshZones(MarrowEntity entity)
        {
            try
            {
                // Turns tracking off and on again to restart it.
                entity.ForceEnableTrackers(false);
                entity.ForceEnableTrackers(true);
            }
            catch (System.Exception ex)
            {
                Mod.Log.Warning("Couldn't wake the zone tracking of " + entity.name + ": " + ex.Message);
            }
        }

        // When pockets keep their contents, takes what is stored out of the
        // level so it survives the level being unloaded.
        private static void MoveOutOfLevel(Stored item)
        {
            // The three lists are refilled with one entry per entity, parallel to Entities, even
            // for entities not moved. With keeping off they stay empty, so BackIntoLevel does
            // nothing.
            item.Parents.Clear();
            item.Scenes.Clear();
            item.MovedOut.Clear();
            if (!Settings.PocketKeep.Value) return;

            foreach (MarrowEntity entity in item.Entities)
            {
                Transform parent = null;
                Scene scene = default;
                bool movedOut = false;
                try
                {
                    // Nested entities move with the top entity they sit under.
                    if (entity != null && !IsUnderAnother(entity, item.Entities))
                    {
                        parent = entity.transform.parent;
                        scene = entity.gameObject.scene;
                        entity.transform.SetParent(null, true);
                        Object.DontDestroyOnLoad(entity.gameObject);
                        movedOut = true;
                    }
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Warning("Couldn't keep " + entity.name + " out of the level in its pocket: " + ex.Message);
                }
                item.Parents.Add(parent);
                item.Scenes.Add(scene);
                item.MovedOut.Add(movedOut);
            }
        }

        private static void BackIntoLevel(Stored item)
        {
            // Returns each moved entity to its old parent if that still exists, otherwise to its
            // old scene if it is loaded and is not DontDestroyOnLoad, otherwise to the player's
            // level. Clearing MovedOut makes a repeat call do nothing.
            for (int i = 0; i < item.Entities.Count && i < item.MovedOut.Count; i++)
            {
                MarrowEntity entity = item.Entities[i];
                if (!item.MovedOut[i] || entity == null || entity.IsDestroyed) continue;

                try
                {
                    Transform parent = item.Parents[i];
                    Scene scene = item.Scenes[i];
                    if (parent != null)
                    {
                        entity.transform.SetParent(parent, true);
                    }
                    else
                    {
                        SceneManager.MoveGameObjectToScene(entity.gameObject,
                            scene.IsValid() && scene.isLoaded && scene.name != "DontDestroyOnLoad" ? scene : LevelScene());
                    }
                    item.MovedOut[i] = false;
                }
                catch (System.Exception ex)
                {
                    Mod.Log.Warning("Couldn't put " + entity.name + " back into the level: " + ex.Message);
                }
            }
        }

        private static Scene LevelScene()
        {
            // Uses the player rig's scene, or the active scene when the rig is missing or sits in
            // DontDestroyOnLoad.
            RigManager rig = Player.RigManager;
            Scene scene = rig != null ? rig.gameObject.scene : default;
            if (!scene.IsValid() || !scene.isLoaded || scene.name == "DontDestroyOnLoad")
            {
                scene = SceneManager.GetActiveScene();
            }
            if (!_loggedLevelScene)
            {
                _loggedLevelScene = true;
            }
            return scene;
        }

        /// <summary>
        /// Compares native pointers against every entity in both pockets.
        /// </summary>
        private static bool IsInPocket(MarrowEntity entity)
        {
            foreach (Pocket pocket in Pockets)
            {
                if (pocket.Item == null) continue;

                foreach (MarrowEntity stored in pocket.Item.Entities)
                {
                    if (stored != null && stored.Pointer == entity.Pointer) return true;
                }
            }
            return false;
        }

        private static void PlaceEntities(Stored item, Frame hostPose)
        {
            // Sets each transform directly, using the same per-entity offsets as ShowEntities.
            for (int i = 0; i < item.Entities.Count; i++)
            {
                MarrowEntity entity = item.Entities[i];
                if (entity == null || entity.IsDestroyed) continue;

                Frame pose = hostPose.Then(item.EntitiesInHost[i]);
                entity.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
            }
        }

        // Works out where the pocket sits on this wrist and which way it faces.
        private static bool TryPlace(Pocket pocket, int wrist, Hand hand, BaseController controller)
        {
            // Builds an orthonormal frame on the back of the wrist. Along runs down the forearm or
            // the hand, up points out of the back of the wrist, and side is mirrored between
            // wrists.
            Transform handTransform = hand.transform;
            Vector3 palm = GloveHand.PalmPosition(hand);
            PhysicsRig rig = Player.PhysicsRig;
            Transform elbow = rig != null ? (wrist == 1 ? rig.m_elbowRt : rig.m_elbowLf) : null;
            Vector3 back = wrist == 1 ? handTransform.right : -handTransform.right;
            Vector3 forward = handTransform.forward;

            bool fromJoint = TryWristJoint(pocket, hand, elbow, palm, out Vector3 wristPoint);
            // Without a usable joint, the wrist is guessed at a fixed distance behind the palm.
            if (!fromJoint) wristPoint = palm - forward * FallbackWristToPalm;

            // In forearm mode the frame follows the elbow-to-wrist line and the elbow's side axis;
            // otherwise it follows the hand.
            bool alongForearm = Settings.PocketFollows.Value == PocketMount.Forearm && elbow != null;
            Vector3 along = alongForearm ? wristPoint - elbow.position : forward;
            Vector3 up = alongForearm ? (wrist == 1 ? elbow.right : -elbow.right) : back;
            if (along.sqrMagnitude < 1e-6f) along = forward;
            along.Normalize();
            // Up is made square to along. If the two point the same way, there is no frame and the
            // pocket is hidden.
            up = Vector3.ProjectOnPlane(up, along);
            if (up.sqrMagnitude < 1e-6f) return false;
            up.Normalize();

            // Side is flipped for the right wrist, so positive side settings move both pockets the
            // same way relative to each arm.
            Vector3 side = Vector3.Cross(up, along);
            if (wrist == 1) side = -side;

            float roll = Settings.PocketRoll.Value * Mathf.Deg2Rad;
            // Rolls up and side about the along axis by the roll setting.
            Vector3 rolledUp = up * Mathf.Cos(roll) + side * Mathf.Sin(roll);
            side = side * Mathf.Cos(roll) - up * Mathf.Sin(roll);
            up = rolledUp;

            float scale = BodyScale.Avatar;
            // The offsets are in centimetres times avatar scale. Along is subtracted, so a
            // positive setting moves the pocket back toward the elbow.
            pocket.Center = wristPoint
                - along * (Settings.PocketAlong.Value / 100f * scale)
                + up * (Settings.PocketHeight.Value / 100f * scale)
                + side * (Settings.PocketSide.Value / 100f * scale);

            float tilt = Settings.PocketTilt.Value * Mathf.Deg2Rad;
            // Tilt leans the ring's facing toward along. At 90° Outward equals along and Along
            // becomes minus up.
            pocket.Outward = up * Mathf.Cos(tilt) + along * Mathf.Sin(tilt);
            pocket.Along = along * Mathf.Cos(tilt) - up * Mathf.Sin(tilt);
            pocket.Side = side;
            pocket.FromJoint = fromJoint;
            pocket.HasElbow = elbow != null;
            pocket.WristToPalm = Vector3.Distance(wristPoint, palm);
            pocket.ForearmLength = elbow != null ? Vector3.Distance(wristPoint, elbow.position) : 0f;
            return true;
        }

        private static bool TryWristJoint(Pocket pocket, Hand hand, Transform elbow, Vector3 palm, out Vector3 wristPoint)
        {
            wristPoint = palm;
            // A cached joint is reused. Without one, a search runs at most every
            // JointSearchInterval.
            Joint joint = pocket.WristJoint;
            if (joint == null && Time.unscaledTime >= pocket.NextJointSearch)
            {
                pocket.NextJointSearch = Time.unscaledTime + JointSearchInterval;
                joint = FindWristJoint(hand, elbow);
                pocket.WristJoint = joint;
            }
            if (joint == null) return false;

            wristPoint = joint.transform.TransformPoint(joint.anchor);
            float distance = Vector3.Distance(wristPoint, palm);
            // A joint whose anchor is too near or too far from the palm returns false. TryPlace
            // then replaces the point with its palm guess.
            return distance >= MinWristToPalm && distance <= MaxWristToPalm;
        }

        // The joint between the hand's body and the forearm's, from either end.
        private static Joint FindWristJoint(Hand hand, Transform elbow)
        {
            Rigidbody handBody = hand.rb;
            Rigidbody forearm = elbow != null ? elbow.GetComponentInParent<Rigidbody>() : null;
            if (handBody == null || forearm == null) return null;

            // The joint may sit on either body, so both ends are searched for one connected to the
            // other.
            foreach (Joint joint in handBody.GetComponents<Joint>())
            {
                if (joint != null && joint.connectedBody != null && joint.connectedBody.Pointer == forearm.Pointer) return joint;
            }
            foreach (Joint joint in forearm.GetComponents<Joint>())
            {
                if (joint != null && joint.connectedBody != null && joint.connectedBody.Pointer == handBody.Pointer) return joint;
            }
            return null;
        }

        private static void Draw(Pocket pocket, int wrist)
        {
            Stored item = pocket.Item;
            // With no frame, the rings and the ghost are hidden.
            if (!pocket.HasFrame)
            {
                if (pocket.Core != null) pocket.Core.enabled = false;
                if (pocket.Glow != null) pocket.Glow.enabled = false;
                if (item != null && item.Ghost != null) item.Ghost.SetActive(false);
                return;
            }

            // The wrist placement is traced once, the first time the pocket is in use.
            if (!pocket.LoggedWrist && (pocket.Open || item != null || Hands[1 - wrist].Reaching))
            {
                LogWrist(pocket, wrist);
            }

            float scale = BodyScale.Avatar;
            bool reaching = Hands[1 - wrist].Reaching;
            float dt = Time.unscaledDeltaTime;
            // An exponential approach: at 90 frames per second, follow ≈ 0.125 per frame, and
            // after 0.25 s about 95% of the change is made.
            float follow = 1f - Mathf.Exp(-dt * RingResponse);
            float radius = (pocket.Open ? OpenRadius : item != null ? FullRadius : EmptyRadius) * scale * Settings.RingSize.Value / 100f;
            // Full brightness while open or reached into, 0.6 when holding something, and 0.3 when
            // empty.
            float brightness = pocket.Open || reaching ? 1f : item != null ? 0.6f : 0.3f;
            pocket.Radius += (radius - pocket.Radius) * follow;
            pocket.Brightness += (brightness - pocket.Brightness) * follow;
            // A flash of 1 fades to 0 in a third of a second and adds up to half brightness.
            pocket.Flash = Mathf.Max(0f, pocket.Flash - dt * FlashDecay);
            float light = Mathf.Clamp01(pocket.Brightness + pocket.Flash * 0.5f);

            UpdateFace(pocket, wrist);
            EnsureRings(pocket, wrist);
            if (pocket.Core != null && pocket.Glow != null)
            {
                if (_ringPoints == null) _ringPoints = new Il2CppStructArray<Vector3>(RingPoints);

                for (int i = 0; i < RingPoints; i++)
                {
                    float angle = i * Mathf.PI * 2f / RingPoints;
                    // Points lie on a circle in the plane spanned by FaceAlong and FaceSide, so
                    // the ring always faces Face.
                    _ringPoints[i] = pocket.Center + (pocket.FaceAlong * Mathf.Cos(angle) + pocket.FaceSide * Mathf.Sin(angle)) * pocket.Radius;
                }

                float thickness = Settings.RingThickness.Value / 100f * scale;
                float opacity = Settings.RingOpacity.Value / 100f;
                float glow = Settings.RingGlow.Value / 100f;
                // Above 100%, glow widens at 60% of the extra. A glow of 200% gives a spread of 1
                // + 1 × 0.6 = 1.6.
                float glowSpread = glow > 1f ? 1f + (glow - 1f) * 0.6f : 1f;
                SetRing(pocket.Core, CoreWidth * thickness, Palette.Pocket(new Color(1f, 0.78f, 0.5f, Mathf.Clamp01(0.9f * light * opacity))), opacity > 0f);
                SetRing(pocket.Glow, GlowWidth * thickness * glowSpread, Palette.Pocket(new Color(1f, 0.5f, 0.1f, Mathf.Clamp01(0.45f * light * glow))), glow > 0f);
            }

            if (item != null && item.Ghost != null) PlaceGhost(pocket, wrist, item);
        }

        private static void LogWrist(Pocket pocket, int wrist)
        {
            pocket.LoggedWrist = true;
            Mod.Trace($"The {SideOf(wrist)} pocket's wrist is " + (pocket.FromJoint ? "the wrist joint" : "guessed from the palm")
                + $", {pocket.WristToPalm * 100f:0} cm from the palm"
                + (pocket.HasElbow ? $", on a forearm of {pocket.ForearmLength * 100f:0} cm" : ", with no elbow"));
        }

        private static void SetRing(LineRenderer ring, float width, Color color, bool shown)
        {
            // A hidden ring keeps its old points and colours.
            ring.enabled = shown;
            if (!shown) return;

            ring.SetPositions(_ringPoints);
            ring.widthMultiplier = width;
            ring.startColor = color;
            ring.endColor = color;
        }

        private static void EnsureRings(Pocket pocket, int wrist)
        {
            if (pocket.Core != null && pocket.Glow != null) return;

            // Creates only the missing rings. If the factory returns null, creation is tried again
            // next frame.
            pocket.Glow ??= CreateRing(PocketName + " " + Side(wrist) + " Glow");
            pocket.Core ??= CreateRing(PocketName + " " + Side(wrist));
        }

        private static LineRenderer CreateRing(string name)
        {
            if (_ringMaterial == null && !_ringMaterialTried)
            {
                _ringMaterialTried = true;
                _ringMaterial = GlowMaterials.CreateAdditive(false);
            }

            // The ring is a closed loop with no end caps.
            LineRenderer ring = LineFactory.Create(name, RingPoints, _ringMaterial);
            if (ring == null) return null;

            ring.loop = true;
            ring.numCapVertices = 0;
            ring.widthMultiplier = CoreWidth;
            return ring;
        }

        // Which way the ring faces: out along the back of the wrist, or, with
        // the setting on, toward the reaching hand or your head.
        private static void UpdateFace(Pocket pocket, int wrist)
        {
            bool facesYou = Settings.PocketFacesYou.Value;
            // The material's draw-on-top state is only switched when the setting changes.
            if (_ringMaterial != null && facesYou != _ringOnTop)
            {
                _ringOnTop = facesYou;
                GlowMaterials.DrawOnTop(_ringMaterial, facesYou);
            }

            Vector3 face = pocket.Outward;
            if (facesYou)
            {
                Hand other = HandAt(1 - wrist);
                Transform head = Player.Head;
                // Facing the player, the ring turns toward the reaching hand's palm while reached
                // into or open, otherwise toward the head.
                Vector3? viewer = (Hands[1 - wrist].Reaching || pocket.Open) && other != null
                    ? GloveHand.PalmPosition(other)
                    : head != null ? head.position : (Vector3?)null;
                Vector3 toViewer = viewer.HasValue ? viewer.Value - pocket.Center : Vector3.zero;
                if (toViewer.sqrMagnitude > 1e-6f) face = toViewer.normalized;
            }

            // Face snaps to its target when the setting is off, or while it is still unset, since
            // a zero vector has squared length below 0.5. Otherwise it turns smoothly.
            pocket.Face = !facesYou || pocket.Face.sqrMagnitude < 0.5f
                ? face
                : Vector3.Slerp(pocket.Face, face, 1f - Mathf.Exp(-Time.unscaledDeltaTime * FaceResponse)).normalized;

            Vector3 faceAlong = Vector3.ProjectOnPlane(pocket.Along, pocket.Face);
            // When Along points straight along the face, Side gives the ring's in-plane axis
            // instead.
            if (faceAlong.sqrMagnitude < 1e-6f) faceAlong = Vector3.ProjectOnPlane(pocket.Side, pocket.Face);
            pocket.FaceAlong = faceAlong.normalized;
            pocket.FaceSide = Vector3.Cross(pocket.Face, pocket.FaceAlong);
        }

        // Shows the copy of what is stored: a miniature in the ring, full size in
        // the reaching hand, or beside the pocket when it is about to be swapped.
        private static void PlaceGhost(Pocket pocket, int wrist, Stored item)
        {
            Hand other = HandAt(1 - wrist);
            // The reaching hand takes precedence, then a pending swap, then the pocket itself.
            Placement placement = Hands[1 - wrist].Reaching && other != null
                ? Placement.Hand
                : pocket.Swapping ? Placement.Beside : Placement.Pocket;

            Vector3 position;
            Quaternion rotation;
            float scale;
            float alpha;
            if (placement == Placement.Hand)
            {
                Frame inHand = Frame.Of(other.transform).Then(item.HostInHand);
                position = inHand.Position;
                rotation = inHand.Rotation;
                scale = 1f;
                alpha = HandAlpha;
            }
            else if (placement == Placement.Beside)
            {
                // The first frame beside the pocket takes the searched clearing as is. Later
                // frames smooth toward it, so the ghost does not jump as the player's body moves.
                SwapPose(pocket, item, out float clearing);
                if (item.Placement != Placement.Beside)
                    pocket.ShownClearing = clearing;
                else
                    pocket.ShownClearing += (clearing - pocket.ShownClearing) * (1f - Mathf.Exp(-Time.unscaledDeltaTime / ClearingSmoothing));

                Frame beside = SwapPoseAt(pocket, item, pocket.ShownClearing, out _);
                position = beside.Position;
                rotation = beside.Rotation;
                scale = 1f;
                alpha = SwapAlpha;
            }
            else
            {
                float size = Mathf.Max(item.Model.Size, 0.01f);
                // The miniature is scaled to the setting's size. A 5 cm setting on a 0.5 m object
                // gives a scale of 0.1. Sizes under 1 cm are treated as 1 cm.
                scale = Settings.PocketMiniature.Value / 100f * BodyScale.Avatar / size;
                rotation = Quaternion.LookRotation(pocket.Face, pocket.FaceAlong)
                    * Quaternion.AngleAxis(Time.unscaledTime * MiniatureSpin, Vector3.forward)
                    * item.LyingFlat;
                // Subtracting the rotated, scaled bounds centre puts the model's middle, rather
                // than its origin, at the ring.
                position = pocket.Center + pocket.Face * (MiniatureLift * BodyScale.Avatar) - rotation * (item.Model.Bounds.center * scale);
                alpha = PocketAlpha;
            }

            // Drawing on top is only used for the miniature when the ring faces the player.
            bool onTop = placement == Placement.Pocket && Settings.PocketFacesYou.Value;
            if (onTop != item.OnTop)
            {
                item.OnTop = onTop;
                GlowMaterials.DrawOnTop(item.GhostMaterial, onTop);
            }

            float now = Time.unscaledTime;
            // A change of placement starts a MoveTime blend from wherever the ghost is now.
            if (placement != item.Placement)
            {
                item.Placement = placement;
                item.MoveStart = now;
                item.MoveDuration = MoveTime;
                item.FromPosition = item.GhostPosition;
                item.FromRotation = item.GhostRotation;
                item.FromScale = item.GhostScale;
                item.FromAlpha = item.GhostAlpha;
            }

            // A zero duration is treated as 0.01 s, so a copy from the last level reaches the
            // pocket almost at once. The easing is smoothstep: 3p² - 2p³.
            float progress = Mathf.Clamp01((now - item.MoveStart) / Mathf.Max(item.MoveDuration, 0.01f));
            if (progress < 1f)
            {
                float eased = progress * progress * (3f - 2f * progress);
                position = Vector3.Lerp(item.FromPosition, position, eased);
                rotation = Quaternion.Slerp(item.FromRotation, rotation, eased);
                scale = Mathf.Lerp(item.FromScale, scale, eased);
                alpha = Mathf.Lerp(item.FromAlpha, alpha, eased);
            }

            item.GhostPosition = position;
            item.GhostRotation = rotation;
            item.GhostScale = scale;
            item.GhostAlpha = alpha;

            Transform ghost = item.Ghost.transform;
            ghost.SetPositionAndRotation(position, rotation);
            ghost.localScale = Vector3.one * scale;
            item.Ghost.SetActive(true);

            // Ghost alpha is scaled by the preview percentage.
            float tint = Mathf.Clamp01(alpha * Settings.PocketPreview.Value / 100f);
            GlowMaterials.SetTint(item.GhostMaterial, Palette.Pocket(new Color(1f, 0.5f, 0.1f, tint)));
        }

        // Where something swapped out goes: beside the pocket, stepped further
        // out until it clears the player's body.
        private static Frame SwapPose(Pocket pocket, Stored item, out float clearing)
        {
            // Tries clearings from 0 up to 30 steps and stops at the first that does not overlap
            // the player. If all overlap, it stays at the last, 60 cm at scale 1. The returned
            // frame places the model so its bounds centre lands on the chosen point.
            SwapGeometry(pocket, item, out Bounds bounds, out Quaternion rotation, out Vector3 start, out Vector3 away, out Vector3 halfSize);
            float scale = BodyScale.Avatar;
            Vector3 center = start;
            clearing = 0f;
            for (int step = 0; step <= MaxSwapSteps; step++)
            {
                clearing = step * SwapStep * scale;
                center = start + away * clearing;
                if (!PlayerBody.Overlaps(center, halfSize, rotation)) break;
            }
            return new Frame(center - rotation * bounds.center, rotation);
        }

        private static Frame SwapPoseAt(Pocket pocket, Stored item, float clearing, out bool clear)
        {
            // Checks a given clearing without searching, and reports whether it is clear.
            SwapGeometry(pocket, item, out Bounds bounds, out Quaternion rotation, out Vector3 start, out Vector3 away, out Vector3 halfSize);
            Vector3 center = start + away * clearing;
            clear = !PlayerBody.Overlaps(center, halfSize, rotation);
            return new Frame(center - rotation * bounds.center, rotation);
        }

        private static void SwapGeometry(Pocket pocket, Stored item, out Bounds bounds, out Quaternion rotation, out Vector3 start, out Vector3 away, out Vector3 halfSize)
        {
            // Without a model, a 10 cm cube stands in for the bounds.
            bounds = item.Model != null ? item.Model.Bounds : new Bounds(Vector3.zero, Vector3.one * 0.1f);
            rotation = Quaternion.LookRotation(pocket.Outward, pocket.Along) * item.LyingFlat;
            Vector3 size = bounds.size;
            float thinnest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
            float middle = Mathf.Max(Mathf.Min(size.x, size.y), Mathf.Min(Mathf.Max(size.x, size.y), size.z));
            float scale = BodyScale.Avatar;
            // Start sits to the side of the pocket by half the middle dimension plus SwapGap, and
            // out by half the thinnest, so the object lies flat beside the ring.
            start = pocket.Center - pocket.Side * (middle * 0.5f + SwapGap * scale) + pocket.Outward * (thinnest * 0.5f);
            // The step direction is half outward and fully sideways, normalised to about 0.45 out
            // and 0.89 away.
            away = (pocket.Outward * 0.5f - pocket.Side).normalized;
            halfSize = bounds.extents + Vector3.one * (SwapClearance * scale);
        }

        // Turns the longest side of the bounds up and the shortest forward.
        private static Quaternion LyingFlat(Bounds bounds)
        {
            // Ties pick the first axis. When all lengths match, longest equals shortest and no
            // turn is needed.
            Vector3 size = bounds.size;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            float[] lengths = { size.x, size.y, size.z };
            int longest = 0;
            int shortest = 0;
            for (int i = 1; i < 3; i++)
            {
                if (lengths[i] > lengths[longest]) longest = i;
                if (lengths[i] < lengths[shortest]) shortest = i;
            }
            if (longest == shortest) return Quaternion.identity;

            // For bounds of 0.6 × 0.1 × 0.02, x is longest and z shortest. The inverse of
            // LookRotation(forward, right) then turns the model's x onto up, and SwapGeometry
            // turns up onto the pocket's Along.
            return Quaternion.Inverse(Quaternion.LookRotation(axes[shortest], axes[longest]));
        }

        private static void DestroyVisuals(Stored item)
        {
            // Fields are nulled after destroying them, so a second call finds nothing to destroy.
            if (item.Ghost != null) Object.Destroy(item.Ghost);
            if (item.GhostMaterial != null) Object.Destroy(item.GhostMaterial);
            item.Model?.Destroy();
            item.Ghost = null;
            item.GhostMaterial = null;
            item.Model = null;
        }

        private static Hand HandAt(int index)
        {
            // Any index other than 1 means left.
            return index != 1 ? Player.LeftHand : Player.RightHand;
        }

        private static string SideOf(int index)
        {
            return index != 1 ? "left" : "right";
        }

        private static string Side(int index)
        {
            return index != 1 ? "Left" : "Right";
        }

        /// <summary>
        /// Per-hand state carried between frames. Clear replaces it, and UpdateHand resets parts of
        /// it after each release.
        /// </summary>
        private sealed class HandState
        {
            public bool GripHeld;
            public Target Holding;
            public Grip Grip;
            public Rigidbody Host;
            public Frame HostInHand;
            public bool AtPocket;
            public GripHold Hold;
            /// <summary>
            /// The target and body that Unstorable and Measured were worked out for; a change of
            /// either starts a fresh check.
            /// </summary>
            public Target Checked;
            public Rigidbody CheckedHost;
            public string Unstorable;
            public bool LoggedUnstorable;
            public bool Measured;
            public bool LoggedNoGrip;
            public bool Reaching;
            public bool Took;
            public bool WaitForLeave;
            public bool HoverLocked;
            /// <summary>
            /// Unscaled time a grip-less hold began, or -1 when none is under way.
            /// </summary>
            public float NoGripSince = -1f;
        }

        /// <summary>
        /// Everything needed to bring a pocketed object back out as it was. It holds parallel lists
        /// indexed like Entities, plus the ghost copy and its animation state.
        /// </summary>
        private sealed class Stored
        {
            public Target Target;
            public Grip Grip;
            public Rigidbody Host;
            public Frame HostInHand;
            public GripHold Hold;
            public string Barcode;
            public string GripPath;
            public string HostPath;
            /// <summary>
            /// Set by Clear for an item kept across a level change; showing it again first cuts
            /// dead references.
            /// </summary>
            public bool CrossedLevel;
            public bool OnTop;
            public ObjectModel Model;
            public GameObject Ghost;
            public Material GhostMaterial;
            public Quaternion LyingFlat = Quaternion.identity;
            public Placement Placement;
            public float MoveStart;
            public float MoveDuration;
            /// <summary>
            /// The From fields are where the current ghost move began. The Ghost fields are where
            /// it is drawn now, updated every frame by PlaceGhost.
            /// </summary>
            public Vector3 FromPosition;
            public Quaternion FromRotation;
            public float FromScale;
            public float FromAlpha;
            public Vector3 GhostPosition;
            public Quaternion GhostRotation;
            public float GhostScale;
            public float GhostAlpha;
            public readonly System.Collections.Generic.List<MarrowEntity> Entities = new System.Collections.Generic.List<MarrowEntity>();
            public readonly System.Collections.Generic.List<Frame> EntitiesInHost = new System.Collections.Generic.List<Frame>();
            public readonly System.Collections.Generic.List<bool> WasCullPrevented = new System.Collections.Generic.List<bool>();
            public readonly System.Collections.Generic.List<(Rigidbody, bool, RigidbodyConstraints)> Bodies = new System.Collections.Generic.List<(Rigidbody, bool, RigidbodyConstraints)>();
            public readonly System.Collections.Generic.List<Transform> Parents = new System.Collections.Generic.List<Transform>();
            public readonly System.Collections.Generic.List<Scene> Scenes = new System.Collections.Generic.List<Scene>();
            public readonly System.Collections.Generic.List<bool> MovedOut = new System.Collections.Generic.List<bool>();
        }

        /// <summary>
        /// Per-wrist state. The frame and facing are rebuilt every frame; the item, carried
        /// respawn, rings and cached joint persist.
        /// </summary>
        private sealed class Pocket
        {
            public LineRenderer Core;
            public LineRenderer Glow;
            public bool HasFrame;
            public Vector3 Center;
            public Vector3 Outward;
            public Vector3 Along;
            public Vector3 Side;
            public float Brightness;
            public float Flash;
            public Vector3 Face;
            public Vector3 FaceAlong;
            public Vector3 FaceSide;
            public bool Open;
            public bool Swapping;
            public Stored Item;
            /// <summary>
            /// Smoothed outward distance of the beside-the-pocket ghost; Evict reuses it when that
            /// spot is clear.
            /// </summary>
            public float ShownClearing;
            /// <summary>
            /// Fractional sparks owed by PullInStream.
            /// </summary>
            public float EffectDebt;
            public Carried Carried;
            public Joint WristJoint;
            public float NextJointSearch;
            public bool LoggedWrist;
            public bool FromJoint;
            public bool HasElbow;
            public float WristToPalm;
            public float ForearmLength;
            /// <summary>
            /// Starts at the unscaled empty radius and eases from there in Draw.
            /// </summary>
            public float Radius = EmptyRadius;
        }

        // What was in a pocket when its level went, to be spawned again.
        private sealed class Carried
        {
            public string Name;
            public string Barcode;
            public string GripPath;
            public string HostPath;
            public Frame HostInHand;
            public float SpawnAfter;
            public bool Spawning;
            public float GiveUpAt;
            public GameObject Spawned;
            public float PutBackAt;
            /// <summary>
            /// Native pointers of the pool's live instances taken just before the spawn was asked
            /// for.
            /// </summary>
            public System.Collections.Generic.HashSet<nint> PooleesBefore;
        }

        /// <summary>
        /// A follow-up check on something that came out. TakenBy is set only when a hand took it,
        /// and Freed marks the single re-check after an unfreeze.
        /// </summary>
        private sealed class Outing
        {
            public Stored Item;
            public Hand TakenBy;
            public Vector3 Start;
            public float CheckTime;
            public bool Freed;
        }

        /// <summary>
        /// Where the ghost is drawn: in the ring, in the reaching hand, or beside the pocket.
        /// </summary>
        private enum Placement
        {
            Pocket = 0,
            Hand = 1,
            Beside = 2,
        }
    }
}
