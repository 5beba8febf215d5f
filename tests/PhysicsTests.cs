using System.Linq;
using LabScavs;
using UnityEngine;
using Xunit;

// The game's geometry rules (CombatGeometry, PlayerMotor, DashWaterTraversal) over bodies built as the game builds
// them, in an empty world on a floor whose top is y = 0. Bodies are the player's capsule: radius 0.5, height 2,
// base at the transform, skin 0.08.
public class PhysicsTests
{
    const float Skin = 0.08f;

    static void EmptyWorld()
    {
        EngineLoop.Reset();
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
    }

    // A box as DungeonScene.Box makes it: a cube primitive placed, scaled and put on a layer.
    static GameObject Box(string name, Vector3 position, Vector3 scale, int layer = 0)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.localPosition = position;
        box.transform.localScale = scale;
        box.layer = layer;
        return box;
    }

    // A plain unit body, sized as PlayerMotor.Configure sizes the player's controller.
    static CharacterController Body(Vector3 feet)
    {
        var body = new GameObject("Body").AddComponent<CharacterController>();
        body.height = 2f;
        body.radius = 0.5f;
        body.center = Vector3.up;
        body.skinWidth = Skin;
        body.transform.position = feet;
        return body;
    }

    // The practice dummy as the scene's template holds it, with the capsule its spawn sizes from the tuning.
    static CapsuleCollider Dummy(Vector3 feet, CombatTuning combat)
    {
        var dummy = new GameObject("Training dummy");
        dummy.transform.position = feet;
        var capsule = dummy.AddComponent<CapsuleCollider>();
        capsule.height = combat.dummyBodyHeight;
        capsule.radius = combat.dummyBodyRadius;
        capsule.center = Vector3.up * combat.dummyBodyHeight * 0.5f;
        dummy.AddComponent<TrainingDummy>().Configure(combat, new Renderer[0]);
        return capsule;
    }

    // The player's body as the prefab holds it: a controller moved by PlayerMotor with the movement tuning.
    static PlayerMotor Player(Vector3 feet)
    {
        var player = new GameObject("Player");
        player.SetActive(false);
        player.transform.position = feet;
        player.AddComponent<CharacterController>();
        PlayerMotor motor = player.AddComponent<PlayerMotor>();
        motor.Configure(ScriptableObject.CreateInstance<PrototypeTuning>(), null);
        player.SetActive(true);
        // Settles on the floor.
        TestWorld.Frames(6);
        return motor;
    }

    [Fact]
    public void WallsAndTargetsBlockSightAndSweepsAsTheyStand()
    {
        EmptyWorld();
        CombatTuning combat = ScriptableObject.CreateInstance<CombatTuning>();
        Vector3 origin = new Vector3(0f, 1f, 0f), contact = new Vector3(0f, 1f, 5.5f);
        CapsuleCollider target = Dummy(new Vector3(0f, 0f, 6f), combat);
        Assert.True(CombatGeometry.ClearPath(origin, contact, target, combat));

        // A 4x4x1 wall between, from z 2.5 to 3.5.
        GameObject wall = Box("Wall", new Vector3(0f, 2f, 3f), new Vector3(4f, 4f, 1f));
        Assert.False(CombatGeometry.ClearPath(origin, contact, target, combat));
        Assert.False(CombatGeometry.ClearPath(origin, contact, target, combat, null, false));

        // A projectile of radius 0.2 meets the wall's face 2.3 ahead; the target behind it is hidden when the
        // units are tested exactly, and found at its enlarged radius (0.5 x 1.2) when walls do not block.
        var physical = CombatGeometry.ProjectileContacts(origin, 0.2f, Vector3.forward, 10f, combat, null);
        Assert.Equal(new[] { "Training dummy", "Wall" }, physical.Select(c => c.collider.name).OrderBy(n => n));
        Assert.Equal(2.3f, physical.Single(c => c.collider.name == "Wall").distance, 3);
        Assert.Equal(5.3f, physical.Single(c => c.collider == target).distance, 3);
        var exact = CombatGeometry.ProjectileContacts(origin, 0.2f, Vector3.forward, 10f, combat, null, new Collider[] { target });
        Assert.Equal("Wall", Assert.Single(exact).collider.name);
        var through = CombatGeometry.ProjectileContacts(origin, 0.2f, Vector3.forward, 10f, combat, null, new Collider[] { target }, false);
        Assert.Same(target, Assert.Single(through).collider);
        Assert.Equal(6f - 0.5f * combat.unitHitRadiusMultiplier - 0.2f, Assert.Single(through).distance, 3);

        // With its collider off the wall is gone from sight.
        wall.GetComponent<Collider>().enabled = false;
        Assert.True(CombatGeometry.ClearPath(origin, contact, target, combat));

        // Another target in between blocks a sword's check, not a walls-only check.
        Dummy(new Vector3(0f, 0f, 3f), combat);
        Assert.False(CombatGeometry.ClearPath(origin, contact, target, combat, null, false));
        Assert.True(CombatGeometry.ClearPath(origin, contact, target, combat, null, true));
    }

    [Fact]
    public void KnockbackStopsShortOfWallsButPassesTargetsAndLowGround()
    {
        EmptyWorld();
        CombatTuning combat = ScriptableObject.CreateInstance<CombatTuning>();
        CharacterController body = Body(Vector3.zero);
        body.Move(Vector3.down * 0.1f);
        Assert.Equal(Skin, body.transform.position.y, 3);

        // Wall face at z 2.5: the radius 0.5 sphere stops there, less the 0.001 margin.
        Box("Wall", new Vector3(0f, 1f, 3f), new Vector3(6f, 2f, 1f));
        Assert.Equal(1.999f, CombatGeometry.ClampKnockbackStep(body, Vector3.forward, 5f), 3);

        // Behind: a target in the way does not stop the push.
        Dummy(new Vector3(0f, 0f, -2f), combat);
        Assert.Equal(3f, CombatGeometry.ClampKnockbackStep(body, Vector3.back, 3f), 3);

        // The cast sphere rests on the feet (centre at y 0.58), so a wall 0.6 high, below the body's middle,
        // stops the push at its face x 1.5, less the margin; a kerb 0.3 high is met on its top edge, whose
        // normal rises more than 0.5, and is passed over.
        Box("Low wall", new Vector3(2f, 0.3f, 0f), new Vector3(1f, 0.6f, 4f));
        Assert.Equal(0.999f, CombatGeometry.ClampKnockbackStep(body, Vector3.right, 3f), 3);
        Box("Kerb", new Vector3(-2f, 0.15f, 0f), new Vector3(1f, 0.3f, 4f));
        Assert.Equal(3f, CombatGeometry.ClampKnockbackStep(body, Vector3.left, 3f), 3);
    }

    [Fact]
    public void ADashIntoAWallEndsEarlyAtTheWall()
    {
        EmptyWorld();
        // Wall face at z 3.
        Box("Wall", new Vector3(0f, 1f, 3.5f), new Vector3(6f, 2f, 1f));
        PlayerMotor motor = Player(Vector3.zero);
        CharacterController body = motor.GetComponent<CharacterController>();
        Assert.Equal(Skin, motor.transform.position.y, 3);

        Assert.True(motor.BeginDash(Vector3.forward, 6f, 0.3f));
        float began = Time.time;
        Assert.True(TestWorld.Until(() => !motor.IsDashing, 60));
        Assert.True(Time.time - began < 0.25f, "the dash ran " + (Time.time - began) + " s");
        Assert.Equal(3f - 0.5f - body.skinWidth, motor.transform.position.z, 3);
        Assert.Equal(0f, motor.transform.position.x, 3);
    }

    [Fact]
    public void ADashCrossesWaterToDryGroundThatAWalkCannotReach()
    {
        EmptyWorld();
        // Water from z 3 to 5, as DungeonScene lays two rows of water cells: the thin surface and the
        // walking barrier, both on layer 4, over the floor.
        foreach (float z in new[] { 3.5f, 4.5f })
        {
            Box("Water", new Vector3(0f, 0.025f, z), new Vector3(9f, 0.05f, 1f), 4);
            Box("Water walking barrier", new Vector3(0f, 1f, z), new Vector3(9f, 2f, 1f), 4);
        }
        PlayerMotor motor = Player(Vector3.zero);
        CharacterController body = motor.GetComponent<CharacterController>();
        Vector3 start = motor.transform.position;

        Assert.True(DashWaterTraversal.CanCross(body, start, Vector3.forward, 7f, true));
        Assert.False(DashWaterTraversal.CanCross(body, start, Vector3.forward, 4f, true));
        Assert.True(DashWaterTraversal.InWater(body, start + Vector3.forward * 4f));
        Assert.False(DashWaterTraversal.InWater(body, start + Vector3.forward * 7f));
        Assert.False(DashWaterTraversal.CanLand(body, start + Vector3.forward * 4f));
        Assert.True(DashWaterTraversal.CanLand(body, start + Vector3.forward * 7f));
        // Another unit 0.8 away overlaps the landing body; 1.2 away leaves room.
        CharacterController other = Body(new Vector3(0.8f, start.y, 7f));
        Assert.False(DashWaterTraversal.CanLand(body, start + Vector3.forward * 7f));
        other.transform.position = new Vector3(1.2f, start.y, 7f);
        Assert.True(DashWaterTraversal.CanLand(body, start + Vector3.forward * 7f));
        Object.DestroyImmediate(other.gameObject);

        // Walking forward stops at the barrier.
        motor.SubmitMoveIntent(Vector2.up);
        TestWorld.Frames(60);
        Assert.Equal(3f - 0.5f - body.skinWidth, motor.transform.position.z, 3);

        // A dash that can cross leaves water out of its collisions, lands beyond it and gives them back.
        motor.SubmitMoveIntent(Vector2.zero);
        motor.TeleportTo(start);
        Assert.True(motor.BeginDash(Vector3.forward, 7f, 0.35f));
        Assert.Equal(DashWaterTraversal.WaterMask, body.excludeLayers.value);
        Assert.True(TestWorld.Until(() => !motor.IsDashing, 60));
        Assert.Equal(7f, motor.transform.position.z, 3);
        Assert.Equal(0, body.excludeLayers.value);
    }
}
