// Stand-in for the game's own items (Il2CppSLZ.Bonelab, Il2CppSLZ.Marrow, Il2CppSLZ.VRMK): ammo pickups
// (collected into the player's ammo), weapons and holster slots as markers, the spawn gun with its
// screen, and the avatar's height.
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace Il2CppSLZ.Bonelab
{
    public class AmmoPickup : MarrowBehaviour
    {
        public bool _isCollected;

        /// <summary>The player takes the ammo: the pickup is collected and goes away.</summary>
        public void ForcePickup()
        {
            _isCollected = true;
            gameObject.SetActive(false);
        }
    }

    public class AmmoPickupProxy : MonoBehaviour
    {
        public AmmoPickup ammoPickup;
    }

    public class StabSlash : MonoBehaviour
    {
    }

    public class SpawnGun : MonoBehaviour
    {
        public Spawnable _spawnGunUISpawnable;
    }

    /// <summary>The spawn gun's screen; there is one at a time.</summary>
    public class SpawnGunUI : MonoBehaviour
    {
        public static SpawnGunUI Instance { get; private set; }

        protected internal override void Awake() => Instance = this;
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Gun : MonoBehaviour
    {
    }

    public class Magazine : MonoBehaviour
    {
    }

    public class WeaponSlot : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float height = 1.76f;
    }
}
