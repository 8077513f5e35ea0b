using System.IO;
using System.Linq;
using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Issue 4: the crossbow (shots, ammo and upgrades, where shooting is allowed) and ArrowProjectile.</summary>
    public class CrossbowTests : TestWorld
    {
        private static PlayerCrossbowShooter Shooter => Player.GetComponent<PlayerCrossbowShooter>();

        private static HealthComponent Orc => GameObject.Find("Orc Brute").GetComponent<HealthComponent>();

        private static int ArrowCount => Object.FindObjectsByType<ArrowProjectile>(FindObjectsSortMode.None).Length;

        /// <summary>Puts the pointer on the point and clicks once.</summary>
        private static void AimAndShoot(float x, float z)
        {
            CommandHost.Aim(x, z);
            CommandHost.Hold("mouse", 0f);
        }

        /// <summary>Walks toward the orc's camp until the orc has come to fight, then shoots at it.</summary>
        private static void MeetTheOrcAndShoot()
        {
            CommandHost.Hold("w", 1.4f);
            Run(1.5f);
            ShootAtOrc();
        }

        private static void ShootAtOrc()
        {
            Vector3 orc = Orc.transform.position;
            AimAndShoot(orc.x, orc.z);
        }

        // Job 1: a click at the orc spends one arrow, the bolt leaves the shoot point and deals the crossbow's damage.
        [Fact]
        public void ClickingAtAnEnemyShootsAnArrowThatHurtsIt()
        {
            Boot(GameScenes.Wilds);
            Transform shootPoint = Player.transform.Find("ShootPoint");

            MeetTheOrcAndShoot();
            Assert.Equal(23, Shooter.CurrentAmmo);
            Assert.Equal("23", GameObject.Find("ArrowsText").GetComponent<TMP_Text>().text);
            Run(0.15f);
            ArrowProjectile arrow = Object.FindFirstObjectByType<ArrowProjectile>();
            Assert.NotNull(arrow);
            Assert.True(Vector3.Distance(shootPoint.position, arrow.transform.position) < 1f);

            Run(1.5f);
            Assert.Equal(35, Orc.CurrentHealth);
            Assert.Equal(Orc.transform, arrow.transform.parent);

            // Stuck in the orc until its lifetime (20 s from the crossbow) runs out, or the orc is gone.
            Run(19f);
            Assert.Equal(0, ArrowCount);
        }

        // With no arrows, or inside the reload time, a click fires nothing.
        [Fact]
        public void NoShotWithoutAmmoOrWithinTheReload()
        {
            Boot(GameScenes.Wilds);
            int shots = 0;
            Shooter.OnShotFired += () => shots++;
            AimAndShoot(0f, -10f);
            Run(0.3f);
            AimAndShoot(0f, -10f);
            Run(0.15f);
            Assert.Equal(23, Shooter.CurrentAmmo);
            Assert.Equal(1, shots);
            Run(0.1f);
            AimAndShoot(0f, -10f);
            Run(0.2f);
            Assert.Equal(22, Shooter.CurrentAmmo);
            Assert.Equal(2, shots);

            Run(1f);
            Shooter.SetAmmo(0);
            AimAndShoot(0f, -10f);
            Run(0.5f);
            Assert.Equal(0, Shooter.CurrentAmmo);
            Assert.Equal(2, shots);
        }

        // Job 2: quiver capacity by level; AddAmmo/SetAmmo cap there; the count reaches the saved progress.
        [Theory]
        [InlineData(-1, 24)]
        [InlineData(1, 36)]
        [InlineData(5, 48)]
        public void QuiverLevelSetsTheAmmoCap(int quiverLevel, int capacity)
        {
            Boot(GameScenes.Wilds);
            Shooter.ApplyUpgradeProgress(false, false, quiverLevel);
            Assert.Equal(capacity, Shooter.MaxAmmo);

            Shooter.SetAmmo(capacity - 3);
            Shooter.AddAmmo(10);
            Assert.Equal(capacity, Shooter.CurrentAmmo);
            Shooter.SetAmmo(500);
            Assert.Equal(capacity, Shooter.CurrentAmmo);
            Shooter.AddAmmo(-5);
            Assert.Equal(capacity, Shooter.CurrentAmmo);

            Shooter.SetAmmo(7);
            Assert.Equal(7, ProgressManager.Instance.GetPlayerSnapshot().Arrows);
        }

        // Job 2: the damage upgrade raises the bolt's damage to 30, the reload upgrade lets a shot 0.4 s later fire.
        [Fact]
        public void UpgradesRaiseDamageAndShortenTheReload()
        {
            Boot(GameScenes.Wilds);
            Shooter.ApplyUpgradeProgress(true, true, 0);

            MeetTheOrcAndShoot();
            Run(0.4f);
            ShootAtOrc();
            Assert.Equal(22, Shooter.CurrentAmmo);
            Assert.Equal(22, ProgressManager.Instance.GetPlayerSnapshot().Arrows);
            Run(1.5f);
            Assert.Equal(0, Orc.CurrentHealth);
        }

        // Job 3: inside the Wilds' NoShootingZone no shot fires, even after another body passed through (with the
        // shooter assigned to the zone or not); after walking out the crossbow works again.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoShootingZoneSilencesTheCrossbowUntilThePlayerLeaves(bool shooterAssigned)
        {
            Boot(GameScenes.Wilds);
            NoShootingZone zone = Find<NoShootingZone>();
            if (shooterAssigned)
            {
                SceneKit.Set(zone, "playerShooter", Shooter);
            }

            CommandHost.Hold("a", 1.2f);
            GameObject passer = SceneKit.Node("Passer", null, zone.transform.position + new Vector3(0f, 0f, 1.5f));
            passer.AddComponent<SphereCollider>();
            passer.AddComponent<Rigidbody>().isKinematic = true;
            Run(0.1f);
            passer.transform.position += new Vector3(0f, 0f, 30f);
            Run(0.1f);
            Assert.False(Shooter.CanShootInCurrentZone);
            AimAndShoot(0f, -10f);
            Run(0.5f);
            Assert.Equal(24, Shooter.CurrentAmmo);
            Assert.Equal(0, ArrowCount);

            CommandHost.Hold("d", 1.2f);
            Assert.True(Shooter.CanShootInCurrentZone);
            AimAndShoot(0f, -10f);
            Run(0.5f);
            Assert.Equal(23, Shooter.CurrentAmmo);
        }

        // Job 3: the Hub's SceneShootingPermission forbids shooting, even with no story lock held.
        [Fact]
        public void HubForbidsShooting()
        {
            Boot(GameScenes.Hub);
            Run(0.2f);
            Player.GetComponent<PlayerStoryLock>().ClearLocks();
            Assert.False(Shooter.CanShootInCurrentZone);
            AimAndShoot(0f, 5f);
            Run(0.5f);
            Assert.Equal(24, Shooter.CurrentAmmo);
            Assert.Equal(0, ArrowCount);
        }

        // Job 3: a story lock disables the crossbow until it is released.
        [Fact]
        public void StoryLockDisablesShootingUntilReleased()
        {
            Boot(GameScenes.Wilds);
            PlayerStoryLock storyLock = Player.GetComponent<PlayerStoryLock>();
            storyLock.PushLock();
            AimAndShoot(0f, -10f);
            Run(0.5f);
            Assert.Equal(24, Shooter.CurrentAmmo);

            storyLock.PopLock();
            AimAndShoot(0f, -10f);
            Run(0.5f);
            Assert.Equal(23, Shooter.CurrentAmmo);
        }

        // --- ArrowProjectile's rules, on bolts launched far from the Wilds' camps ---

        private static readonly Vector3 Range = new Vector3(-60f, 1.1f, -60f);

        private static GameObject Target(string name, float distance, CombatFaction faction = CombatFaction.Enemy, bool kinematic = true)
        {
            var target = new GameObject(name);
            target.transform.position = Range + new Vector3(0f, 0f, distance);
            target.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.5f);
            Rigidbody body = target.AddComponent<Rigidbody>();
            body.isKinematic = kinematic;
            body.useGravity = false;
            HealthComponent health = target.AddComponent<HealthComponent>();
            SceneKit.Set(health, "faction", faction);
            return target;
        }

        private static ArrowProjectile Launch(int pierce = 0, float knockback = 0f, bool stick = true, float lifetime = 20f, float maxRange = 40f)
        {
            var prefabs = (GameObject[])SceneKit.Get(Shooter, "arrowPrefabs");
            GameObject arrow = Object.Instantiate(prefabs[0], Range, Quaternion.identity);
            ArrowProjectile projectile = arrow.GetComponent<ArrowProjectile>();
            projectile.Launch(Player.transform, Vector3.forward, 25, 24f, lifetime, maxRange, pierce, knockback, stick);
            return projectile;
        }

        private static int Health(GameObject target) => target.GetComponent<HealthComponent>().CurrentHealth;

        // Hits come from the player's side with the hit point and direction, sounding the bolt's impact there; the bolt
        // sticks where it stops.
        [Fact]
        public void ArrowHitsAsThePlayerFactionAndSticksInTheEnemy()
        {
            Boot(GameScenes.Wilds);
            GameObject enemy = Target("Enemy", 5f);
            DamageInfo hit = default;
            enemy.GetComponent<HealthComponent>().OnDamaged += info => hit = info;

            ArrowProjectile arrow = Launch();
            Run(0.5f);

            Assert.Equal(25, hit.Amount);
            Assert.Equal(CombatFaction.Player, hit.SourceFaction);
            Assert.Same(Player, hit.Source);
            Assert.Equal(Vector3.forward, hit.HitDirection);
            Assert.InRange(hit.HitPoint.z, Range.z + 4f, Range.z + 5f);
            Assert.Equal(enemy.transform, arrow.transform.parent);
            AudioSource impact = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(source => source.name.Contains("impact"));
            Assert.StartsWith("[Audio] player_arrow_impact", impact.name);
            Assert.Equal(hit.HitPoint, impact.transform.position);
        }

        // pierceCount further targets are passed; the bolt stops in the next one.
        [Theory]
        [InlineData(1, 25, 25, 0)]
        public void ArrowPiercesThatManyTargets(int pierce, int first, int second, int third)
        {
            Boot(GameScenes.Wilds);
            GameObject a = Target("A", 4f);
            GameObject b = Target("B", 7f);
            GameObject c = Target("C", 10f);

            Launch(pierce);
            Run(1f);

            Assert.Equal(50 - first, Health(a));
            Assert.Equal(50 - second, Health(b));
            Assert.Equal(50 - third, Health(c));
        }

        // Things the bolt flies through: friends, CombatTargetIgnore, the owner's own parts, trigger volumes, the dead.
        [Theory]
        [InlineData("friend")]
        [InlineData("ignored")]
        [InlineData("owner")]
        [InlineData("trigger")]
        [InlineData("dead")]
        public void ArrowPassesThroughWhatIsNotAHostile(string kind)
        {
            Boot(GameScenes.Wilds);
            GameObject blocker = Target("Blocker", 4f, kind == "friend" ? CombatFaction.Player : CombatFaction.Enemy);
            switch (kind)
            {
                case "ignored":
                    blocker.AddComponent<CombatTargetIgnore>();
                    break;
                case "owner":
                    blocker.transform.SetParent(Player.transform, true);
                    break;
                case "trigger":
                    blocker.GetComponent<BoxCollider>().isTrigger = true;
                    break;
                case "dead":
                    blocker.GetComponent<HealthComponent>().TakeDamage(100);
                    break;
            }

            int blockerHealth = Health(blocker);
            GameObject enemy = Target("Enemy", 8f);

            ArrowProjectile arrow = Launch();
            Run(1f);

            Assert.Equal(blockerHealth, Health(blocker));
            Assert.Equal(25, Health(enemy));
            Assert.Equal(enemy.transform, arrow.transform.parent);
        }

        // Without stickToEnemies the bolt is destroyed on its hit; scenery always destroys it.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void ArrowIsDestroyedWhenItDoesNotStick(bool stick, bool enemy)
        {
            Boot(GameScenes.Wilds);
            GameObject target = Target("Target", 5f);
            if (!enemy)
            {
                Object.DestroyImmediate(target.GetComponent<HealthComponent>());
            }

            Launch(stick: stick);
            Run(1f);

            Assert.Equal(0, ArrowCount);
            if (enemy)
            {
                Assert.Equal(25, Health(target));
            }
        }

        // The bolt ends after maxRange of flight or when its lifetime runs out, whichever comes first.
        [Theory]
        [InlineData(20f, 5f, 0.15f, 0.3f)]
        [InlineData(0.4f, 40f, 0.3f, 0.5f)]
        public void ArrowEndsAtItsRangeOrLifetime(float lifetime, float maxRange, float aliveAt, float goneBy)
        {
            Boot(GameScenes.Wilds);
            Launch(lifetime: lifetime, maxRange: maxRange);
            Run(aliveAt);
            Assert.Equal(1, ArrowCount);
            Run(goneBy - aliveAt);
            Assert.Equal(0, ArrowCount);
        }

        // Knockback pushes a free body along the flight; a kinematic one is left alone.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void KnockbackPushesTheHitBody(bool kinematic, bool pushed)
        {
            Boot(GameScenes.Wilds);
            GameObject enemy = Target("Enemy", 5f, CombatFaction.Enemy, kinematic);
            Vector3 start = enemy.transform.position;

            Launch(knockback: 8f);
            Run(0.4f);

            Assert.Equal(25, Health(enemy));
            Assert.Equal(pushed, enemy.transform.position.z > start.z + 0.01f);
        }
    }
}
