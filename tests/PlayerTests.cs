using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Issue 3: the player on foot (movement, aim, camera, stealth, healing potion, health and HUD).</summary>
    public class PlayerTests : TestWorld
    {
        private static readonly Vector3 CameraOffset = new Vector3(0f, 12f, -8f);

        private static PlayerMovement Movement => Player.GetComponent<PlayerMovement>();

        private static Camera MainCamera => Camera.main;

        private static string HudText(string name) => GameObject.Find(name).GetComponent<TMP_Text>().text;

        private static float HudBar(string name) => GameObject.Find(name).GetComponent<Slider>().value;

        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + " but was " + actual);
        }

        // Job 1: WASD moves relative to the camera, release stops, a story lock holds the player still.
        [Fact]
        public void HoldingMoveKeysWalksThePlayerAndAStoryLockStopsIt()
        {
            Boot(GameScenes.Wilds);
            Vector3 start = Player.transform.position;

            CommandHost.Hold("d", 1f);
            Vector3 moved = Player.transform.position - start;
            Assert.InRange(moved.x, 4.5f, 5.6f);
            Assert.InRange(moved.z, -0.05f, 0.05f);
            Assert.InRange(Player.transform.position.y, -0.05f, 0.05f);

            Run(0.1f);
            Vector3 stopped = Player.transform.position;
            Run(0.5f);
            AssertNear(stopped, Player.transform.position, 0.01f);
            Assert.False(Movement.IsMoving);

            PlayerStoryLock storyLock = Player.GetComponent<PlayerStoryLock>();
            storyLock.PushLock();
            CommandHost.Hold("w", 1f);
            AssertNear(stopped, Player.transform.position, 0.01f);

            storyLock.PopLock();
            CommandHost.Hold("w", 1f);
            Assert.InRange(Player.transform.position.z - stopped.z, 4.5f, 5.6f);
        }

        // The move keys follow the camera's flattened axes; a camera looking straight down falls back to world axes.
        [Theory]
        [InlineData(55f, 90f, 1f, 0f)]
        [InlineData(90f, 0f, 0f, 1f)]
        public void ForwardFollowsTheCameraHeading(float pitch, float yaw, float expectedX, float expectedZ)
        {
            Boot(GameScenes.Wilds);
            SceneKit.Set(MainCamera.GetComponent<TopDownCameraFollow>(), "fixedEulerAngles", new Vector3(pitch, yaw, 0f));
            EngineHost.Step();
            Vector3 start = Player.transform.position;

            CommandHost.Hold("w", 0.5f);

            Vector3 direction = (Player.transform.position - start).normalized;
            AssertNear(new Vector3(expectedX, 0f, expectedZ), direction, 0.02f);
        }

        // The left stick walks at its own strength; a diagonal key pair is no faster than one key.
        [Fact]
        public void StickStrengthScalesSpeedAndDiagonalsAreNotFaster()
        {
            Boot(GameScenes.Wilds);
            InputHost.Press("w");
            InputHost.Press("d");
            Run(0.5f);
            Assert.InRange(Movement.CurrentSpeed, 4.9f, 5.01f);
            InputHost.Release("w");
            InputHost.Release("d");

            InputHost.ConnectGamepad();
            InputHost.SetStick("leftStick", new Vector2(0.5f, 0f));
            Run(0.5f);
            // Half a push (about 0.47 after the stick's dead zone) walks at about half speed.
            Assert.InRange(Movement.CurrentSpeed, 2.2f, 2.6f);
            Assert.True(Movement.IsMoving);
        }

        // Job 2: the pointer on a world point turns the player toward it and sets LastAimDirection.
        [Fact]
        public void AimingAtAPointTurnsThePlayer()
        {
            Boot(GameScenes.Wilds);
            var host = new CommandHost(new System.IO.StringWriter());

            host.Execute("aim 6 0");
            AssertNear(Vector3.right, Movement.LastAimDirection, 0.01f);
            AssertNear(Vector3.right, Player.transform.forward, 0.01f);

            host.Execute("aim -3 -3");
            AssertNear(new Vector3(-1f, 0f, -1f).normalized, Player.transform.forward, 0.01f);

            // The pointer on the hero itself gives no direction: the last aim stays.
            host.Execute("aim 0 0");
            AssertNear(new Vector3(-1f, 0f, -1f).normalized, Movement.LastAimDirection, 0.01f);
        }

        // The right stick aims (camera-relative) while it is pushed, over the pointer.
        [Fact]
        public void RightStickAimsWhilePushed()
        {
            Boot(GameScenes.Wilds);
            new CommandHost(new System.IO.StringWriter()).Execute("aim 6 0");
            InputHost.ConnectGamepad();
            InputHost.SetStick("rightStick", new Vector2(0f, -1f));
            EngineHost.Step();
            AssertNear(Vector3.back, Movement.LastAimDirection, 0.01f);
            AssertNear(Vector3.back, Player.transform.forward, 0.01f);
        }

        // SetMovementLocked: movement always stops; rotation only when asked; FaceDirection turns at once;
        // an external speed is what the locked player reports.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MovementLockStopsWalkingAndRotationOnlyWhenAsked(bool lockRotation)
        {
            Boot(GameScenes.Wilds);
            var host = new CommandHost(new System.IO.StringWriter());
            host.Execute("aim 0 6");
            Movement.SetMovementLocked(true, lockRotation);
            Vector3 start = Player.transform.position;

            host.Execute("aim 6 0");
            CommandHost.Hold("a", 0.5f);

            AssertNear(start, Player.transform.position, 0.01f);
            AssertNear(lockRotation ? Vector3.forward : Vector3.right, Player.transform.forward, 0.01f);
            Assert.False(Movement.IsMoving);

            Movement.FaceDirection(new Vector3(0f, 3f, -2f));
            AssertNear(Vector3.back, Player.transform.forward, 0.01f);
            Movement.FaceDirection(Vector3.up);
            AssertNear(Vector3.back, Movement.LastAimDirection, 0.01f);

            Movement.SetExternalMovementSpeed(2.1f);
            EngineHost.Step();
            Assert.Equal(2.1f, Movement.CurrentSpeed);
            Assert.True(Movement.IsMoving);
            Movement.SetExternalMovementSpeed(0f);
            EngineHost.Step();
            Assert.False(Movement.IsMoving);

            Movement.SetMovementLocked(false, false);
            CommandHost.Hold("a", 0.5f);
            Assert.True(Player.transform.position.x < start.x - 2f);
        }

        // A dead player neither walks nor turns.
        [Fact]
        public void DeadPlayerDoesNotMove()
        {
            Boot(GameScenes.Wilds);
            Player.GetComponent<PlayerHealth>().Kill();
            Vector3 start = Player.transform.position;
            Vector3 facing = Player.transform.forward;
            new CommandHost(new System.IO.StringWriter()).Execute("aim -6 0");
            CommandHost.Hold("w", 0.5f);
            AssertNear(start, Player.transform.position, 0.01f);
            AssertNear(facing, Player.transform.forward, 0.01f);
        }

        // Job 3: the camera follows at its offset, snaps, fades a wall in the way and shakes then settles back.
        [Fact]
        public void CameraFollowsSnapsFadesWallsAndSettlesAfterAShake()
        {
            Boot(GameScenes.Wilds);
            CommandHost.Hold("d", 0.6f);
            Run(1.5f);
            AssertNear(Player.transform.position + CameraOffset, MainCamera.transform.position, 0.02f);

            TopDownCameraFollow follow = MainCamera.GetComponent<TopDownCameraFollow>();
            Player.transform.position = new Vector3(-40f, 0f, -40f);
            follow.SnapToTarget();
            AssertNear(Player.transform.position + CameraOffset, MainCamera.transform.position, 0.0001f);

            // A wall halfway along the line from the hero's chest to the camera.
            GameObject wall = new GameObject("Wall");
            wall.transform.position = Player.transform.position + new Vector3(0f, 6.5f, -4f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 0.5f);
            MeshRenderer renderer = wall.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            Run(0.5f);
            Assert.InRange(renderer.material.GetColor("_Color").a, 0.3f, 0.34f);
            Assert.Equal((int)UnityEngine.Rendering.RenderQueue.Transparent, renderer.material.renderQueue);

            wall.transform.position += new Vector3(30f, 0f, 0f);
            Run(0.5f);
            Assert.Equal(1f, renderer.material.GetColor("_Color").a);
            Assert.Equal((int)UnityEngine.Rendering.RenderQueue.Geometry, renderer.material.renderQueue);

            Vector3 rest = MainCamera.transform.position;
            CameraShakeController shake = MainCamera.GetComponent<CameraShakeController>();
            shake.Shake();
            bool moved = false;
            for (int i = 0; i < 10; i++)
            {
                EngineHost.Step();
                moved |= Vector3.Distance(rest, MainCamera.transform.position) > 0.001f;
                Assert.True(Vector3.Distance(rest, MainCamera.transform.position) < 0.3f);
            }

            Assert.True(moved);
            Run(1f);
            AssertNear(rest, MainCamera.transform.position, 0.0001f);
        }

        // A snap (or any other move of the camera) during a shake is kept: the shake never drags it back.
        [Fact]
        public void SnapDuringAShakeIsKept()
        {
            Boot(GameScenes.Wilds);
            Run(0.5f);
            MainCamera.GetComponent<CameraShakeController>().Shake();
            EngineHost.Step();
            Player.transform.position = new Vector3(30f, 0f, 30f);
            MainCamera.GetComponent<TopDownCameraFollow>().SnapToTarget();
            Run(1f);
            AssertNear(Player.transform.position + CameraOffset, MainCamera.transform.position, 0.0001f);
        }

        // Job 4: LeftShift or Space turns stealth on; energy drains and it ends at zero or on the next press;
        // energy recovers after the delay; the HUD bar follows.
        [Theory]
        [InlineData("leftShift")]
        public void StealthKeyTogglesStealthAndTheHudBarFollowsTheEnergy(string key)
        {
            Boot(GameScenes.Wilds);
            PlayerStealthAbility stealth = Player.GetComponent<PlayerStealthAbility>();
            Assert.Equal("4/4", HudText("StealthText"));

            CommandHost.Hold(key, 0f);
            Assert.True(stealth.IsStealthActive);
            Run(1f);
            Assert.InRange(stealth.CurrentStealthEnergy, 2.9f, 3.1f);
            Assert.InRange(HudBar("StealthBar"), 0.72f, 0.78f);
            Assert.Equal("3/4", HudText("StealthText"));

            CommandHost.Hold(key, 0f);
            Assert.False(stealth.IsStealthActive);
            float left = stealth.CurrentStealthEnergy;
            Run(1f);
            Assert.Equal(left, stealth.CurrentStealthEnergy);
            Run(1.5f);
            Assert.True(stealth.CurrentStealthEnergy > left);

            Run(6f);
            CommandHost.Hold(key, 0f);
            Run(4.5f);
            Assert.False(stealth.IsStealthActive);
            Assert.Equal(0f, stealth.CurrentStealthEnergy);
            Assert.Equal(0f, HudBar("StealthBar"));
            Assert.Equal("0/4", HudText("StealthText"));
        }

        // Job 5: Q with a potion and missing health drinks one: +35 capped, the use-item parameter set.
        [Theory]
        [InlineData(50, 185)]
        [InlineData(10, 200)]
        public void HealingPotionKeyDrinksOnePotion(int damage, int expectedHealth)
        {
            Boot(GameScenes.Wilds);
            PlayerHealth health = Player.GetComponent<PlayerHealth>();
            ProgressManager progress = ProgressManager.EnsureInstance();
            progress.SetHealingPotions(2);
            health.TakeDamage(damage);

            CommandHost.Hold("q", 0f);

            Assert.Equal(1, progress.HealingPotions);
            Assert.Equal(expectedHealth, health.CurrentHealth);
            Assert.Contains("UseItem", Player.GetComponent<Animator>().FiredTriggers);
        }

        // Without a potion, or at full health, Q changes nothing and plays nothing.
        [Theory]
        [InlineData(0, 50)]
        [InlineData(2, 0)]
        public void HealingPotionKeyDoesNothingWithoutPotionOrMissingHealth(int potions, int damage)
        {
            Boot(GameScenes.Wilds);
            PlayerHealth health = Player.GetComponent<PlayerHealth>();
            ProgressManager progress = ProgressManager.EnsureInstance();
            progress.SetHealingPotions(potions);
            health.TakeDamage(damage);

            CommandHost.Hold("q", 0f);

            Assert.Equal(potions, progress.HealingPotions);
            Assert.Equal(200 - damage, health.CurrentHealth);
            Assert.DoesNotContain("UseItem", Player.GetComponent<Animator>().FiredTriggers);
        }

        // Job 6: damage and healing reach the HUD text and bar; zero health raises OnDeath once.
        [Fact]
        public void HealthChangesShowOnTheHudAndZeroHealthDies()
        {
            Boot(GameScenes.Wilds);
            PlayerHealth health = Player.GetComponent<PlayerHealth>();
            int deaths = 0;
            int lastDamage = 0;
            health.OnDeath += () => deaths++;
            health.OnDamaged += amount => lastDamage = amount;
            Assert.Equal("200/200", HudText("HealthText"));

            health.TakeDamage(60);
            Assert.Equal(60, lastDamage);
            Assert.Equal("140/200", HudText("HealthText"));
            Run(1f);
            Assert.Equal(0.7f, HudBar("HealthBar"), 3);

            health.Heal(20);
            Assert.Equal("160/200", HudText("HealthText"));

            health.TakeDamage(500);
            health.TakeDamage(5);
            Assert.True(health.IsDead);
            Assert.Equal(1, deaths);
            Assert.Equal("0/200", HudText("HealthText"));
            Run(1f);
            Assert.Equal(0f, HudBar("HealthBar"));
        }
    }
}
