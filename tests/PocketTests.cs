/*
 * Exercises the wrist pockets. Letting go of a prop beside the left wrist's ring hides it and puts
 * a small copy in the ring, and gripping at the ring brings it back into the right hand. Further
 * tests cover storing into a full pocket, turning pockets off, keeping a spawn gun and respawning
 * a lost item across a level load, and an item the game reactivates returning to its level. The
 * last test checks that culling an entity first removes its destroyed entries.
 */
using GravityGloves.Example;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GravityGloves.Tests;

public class PocketTests
{
    // The right hand lets go of the prop just out from the left wrist's ring, then leaves the ring's reach.
    private static string[] Store(string prop) =>
        [$"grab right {prop}", "hand right -0.272 1.34 0.14", "wait 0.1", "letgo right", "wait 0.3", "hand right 0.2 1.2 0.35", "wait 0.1"];

    // The open right hand comes to the left wrist's ring and grips.
    private static readonly string[] Take = ["hand right -0.30 1.32 0.20", "wait 0.2", "grip right 1", "wait 0.3"];

    [Fact]
    public void StoredItemIsHiddenWithAMiniatureInTheRingAndComesBackIntoTheOpenHand()
    {
        using var game = new Game("prop box 0.5 1 0.5 size=0.1");
        game.Do(Store("box"));
        MarrowEntity box = GameHost.Find("box");
        Assert.True(box.IsHidden && !box.gameObject.activeSelf);
        LineRenderer ring = GameHost.Every<LineRenderer>().Single(l => l.name == "Gravity Gloves Pocket Left");
        // The ring's centre is the mean of its line points, summed with Aggregate and divided by
        // positionCount.
        Vector3 center = Enumerable.Range(0, ring.positionCount).Aggregate(Vector3.zero, (sum, i) => sum + ring.GetPosition(i)) / ring.positionCount;
        // The copy's transform is the parent of the active mesh renderer named as the pocket copy.
        Transform copy = GameHost.Every<MeshRenderer>().Single(r => r.name == "Gravity Gloves Pocket Copy" && r.gameObject.activeInHierarchy).transform.parent;
        // The copy must sit within 2 cm of the ring's centre and be scaled down below 1.
        Assert.True(Vector3.Distance(copy.position, center) < 0.02f && copy.localScale.x < 1f);

        game.Do(Take);
        Assert.True(GameHost.Holds(game.Host.Hands[1], box) && box.gameObject.activeSelf);
        // After the take, physics ignores collisions between the box and the right hand's
        // collider.
        Assert.True(Physics.GetIgnoreCollision(box.GetComponent<Collider>(), game.Host.Hands[1].GetComponent<Collider>()));
    }

    [Fact]
    public void StoringIntoAFullPocketPutsTheOldItemOutAndTurningPocketsOffDropsTheNew()
    {
        using var game = new Game("prop a 0.5 1 0.5 size=0.1", "prop b 0.6 1 0.5 size=0.1");
        game.Do(Store("a"));
        game.Do(Store("b"));
        MarrowEntity a = GameHost.Find("a"), b = GameHost.Find("b");
        // Storing b into the occupied pocket puts a back out, visible and not hidden, while b is
        // stored.
        Assert.True(a.gameObject.activeSelf && !a.IsHidden && !b.gameObject.activeSelf);

        // Turning pockets off drops the item still stored in the pocket.
        game.Do("set Wrist pockets = Off", "wait 0.1");
        Assert.True(b.gameObject.activeSelf && !b.IsHidden);
    }

    [Fact]
    public void KeptSpawnGunCrossesALevelWithItsMeshesAndAScreen()
    {
        using var game = new Game("prop gun 0.5 1 0.5 size=0.1 gun=spawn barcode=Test.KeptGun");
        game.Do(Store("gun"));
        // The 1.5 s wait after the level load gives the kept gun time to come back.
        game.Do("level", "wait 1.5");
        MarrowEntity gun = GameHost.Find("gun");
        // The gun must still have its mesh, and a spawn gun screen must exist.
        Assert.True(gun.GetComponent<MeshFilter>().sharedMesh != null && SpawnGunUI.Instance != null);

        game.Do(Take);
        Assert.True(GameHost.Holds(game.Host.Hands[1], gun));
    }

    [Fact]
    public void ItemTheGameBringsOutOfAPocketGoesBackIntoItsLevel()
    {
        using var game = new Game("prop box 0.5 1 0.5 size=0.1");
        game.Do(Store("box"));
        // The game activates the hidden box itself, as it would when it brings an item out.
        GameHost.Find("box").gameObject.SetActive(true);
        game.Do("wait 0.1", "level", "wait 0.1");
        // Find throws ArgumentException because no box remains after the level load.
        Assert.Throws<ArgumentException>(() => GameHost.Find("box"));
    }

    [Fact]
    public void ItemThatDidNotSurviveTheLevelIsSpawnedAgainFromItsCrateIntoThePocket()
    {
        // Keeping is off while the box is stored, so it does not survive. It is turned on before
        // the level load so that the pocket brings the item back from its barcode.
        using var game = new Game("set Keep between levels = false", "prop box 0.5 1 0.5 size=0.1 barcode=Test.Respawned");
        game.Do(Store("box"));
        MarrowEntity stored = GameHost.Find("box");
        game.Do("set Keep between levels = true", "level", "wait 2");
        MarrowEntity box = GameHost.Find("box");
        // Unity's == reports the destroyed original as null; the new box is present but stays
        // hidden in the pocket.
        Assert.True(stored == null && !box.gameObject.activeSelf);

        game.Do(Take);
        Assert.True(GameHost.Holds(game.Host.Hands[1], box));
    }

    [Fact]
    public void CullingAnEntityFirstDropsItsDestroyedEntries()
    {
        using var game = new Game("prop box 0.5 1 0.5");
        MarrowEntity box = GameHost.Find("box");
        // The count of cullables is taken before one component is removed.
        int listed = box._cullables.Count;
        Object.Destroy(box.GetComponent<InteractableHost>());

        // After the destroyed InteractableHost is dropped, both lists hold one entry fewer and the
        // object is culled to inactive.
        box.OnCullResolve(true);
        Assert.Equal(listed - 1, box._behaviours.Length);
        Assert.Equal(listed - 1, box._cullables.Count);
        Assert.False(box.gameObject.activeSelf);
    }
}
