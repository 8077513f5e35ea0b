/*
 * Drives the Wilds scene through the combat rules for enemies, companions, projectiles and loot,
 * one rule per test. Each test starts with Wilds, which boots the scene and deactivates every
 * EnemyAIBase whose name is not kept, so one fight is watched at a time. Hold switches chosen AIs
 * off so their positions can be staged by hand before they are re-enabled. Meet, Place and ShootAt
 * set up encounters. PlayerHits records each damage amount the player takes, but only from the
 * moment it is called, so earlier hits are not counted.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    /// <summary>Enemies, allies and loot of the Wilds (issue 6), each fight watched with the other combatants off.</summary>
    public sealed class CombatTests : TestWorld
    {
        /// <summary>
        /// The player is moved here when a test wants the enemy under test to run with no target.
        /// </summary>
        private static readonly Vector3 FarAway = new Vector3(-80f, 0f, -80f);

        [Fact]
        public void WithoutTargetAnEnemyPatrolsInsideItsLeashWaitsAndWalksHomeWhenStrayed()
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            Player.transform.position = FarAway;
            Vector3 home = orc.HomePosition;
            var states = new HashSet<EnemyAIState>();
            float farthest = 0f;
            // Over 600 steps, every state seen and the largest distance from home are gathered
            // each step, so a patrol that both moves and pauses is caught in either order.
            for (int i = 0; i < 600; i++)
            {
                EngineHost.Step();
                states.Add(orc.CurrentState);
                farthest = Mathf.Max(farthest, Vector3.Distance(orc.transform.position, home));
            }

            Assert.Contains(EnemyAIState.PatrolMoving, states);
            Assert.Contains(EnemyAIState.PatrolWaiting, states);
            // The farthest distance must show real movement of at least 1.5 units, yet stay within
            // the 14 also used for the walk home below.
            Assert.InRange(farthest, 1.5f, 14f);

            // Warp teleports the agent 20 units east of home, beyond the 14 the patrol stayed
            // within, so the orc has strayed.
            orc.GetComponent<NavMeshAgent>().Warp(home + new Vector3(20f, 0f, 0f));
            Run(1.5f);
            Assert.Equal(EnemyAIState.ReturnHome, orc.CurrentState);
            Run(7f);
            Assert.True(Vector3.Distance(orc.transform.position, home) <= 14f);
            // Once back within 14 units, it must have left ReturnHome for some other state.
            Assert.NotEqual(EnemyAIState.ReturnHome, orc.CurrentState);
        }

        [Fact]
        public void APlayerInsideTheDetectRadiusAndInViewIsChased()
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            // The player stands 7 units away along -z, so start is 7; within half a second the gap
            // must shrink below 6.
            Player.transform.position = orc.transform.position + new Vector3(0f, 0f, -7f);
            float start = Vector3.Distance(orc.transform.position, Player.transform.position);
            Run(0.5f);

            Assert.Equal(Player.transform, orc.Target);
            Assert.Equal(EnemyAIState.Chase, orc.CurrentState);
            Assert.True(Vector3.Distance(orc.transform.position, Player.transform.position) < start - 1f);
        }

        /// <summary>
        /// Three cases: with no wall and sight required, the player is noticed; with a wall and
        /// sight required, the player is hidden; with a wall but no sight required, the player is
        /// noticed anyway.
        /// </summary>
        [Theory]
        [InlineData(false, true, true)]
        [InlineData(true, true, false)]
        [InlineData(true, false, true)]
        public void AWallBetweenHidesThePlayerFromAnEnemyThatWouldSeeIt(bool wall, bool sightNeeded, bool noticed)
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            // Holding the orc keeps it from acting while the visibility field and the wall are
            // set; it is re-enabled once the scene is staged.
            Hold(orc);
            // SceneKit.Set writes the EnemyVisibility field named requireLineOfSight.
            SceneKit.Set(orc.GetComponent<EnemyVisibility>(), "requireLineOfSight", sightNeeded);
            Vector3 at = orc.transform.position;
            Player.transform.position = at + new Vector3(0f, 0f, -6f);
            if (wall)
            {
                // The wall stands halfway along the 6 units between them, 6 wide and 3 high,
                // across the line from orc to player.
                SceneKit.Node("Wall", null, at + new Vector3(0f, 1f, -3f)).AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 0.5f);
            }

            orc.enabled = true;
            Run(0.3f);
            Assert.Equal(noticed, orc.Target == Player.transform);
        }

        [Fact]
        public void AMeleeEnemyInRangeStrikesForItsDamageOncePerAttack()
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            Player.transform.position = orc.transform.position + new Vector3(0f, 0f, -1.5f);
            // The subscription is made before the run, so every strike in the 4.5 seconds is
            // recorded.
            List<int> hits = PlayerHits();
            int attacks = 0;
            // Counts each AttackStarted; the ranged flag it passes is ignored here.
            orc.AttackStarted += ranged => attacks++;
            Run(4.5f);

            Assert.True(hits.Count >= 2);
            Assert.All(hits, amount => Assert.Equal(14, amount));
            // Hits may be one fewer than attacks, because an attack started near the end of the
            // run may not have landed; every hit must deal 14.
            Assert.InRange(hits.Count, attacks - 1, attacks);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnEnemySwitchedOffMidAttackOrStaggerFightsOnWhenSwitchedBackOn(bool staggered)
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            Player.transform.position = orc.transform.position + new Vector3(0f, 0f, -1.5f);
            // RunUntil waits up to 3 seconds for the orc to be mid-attack; the test fails if that
            // never happens.
            Assert.True(EngineHost.RunUntil(() => orc.IsPerformingAttack, 3f));
            if (staggered)
            {
                // A single point of damage is enough to put the orc into Hit, which gives the
                // stagger case.
                orc.GetComponent<HealthComponent>().TakeDamage(1);
                Assert.Equal(EnemyAIState.Hit, orc.CurrentState);
            }

            // Deactivating for one step and then reactivating interrupts whatever attack or
            // stagger was running.
            orc.gameObject.SetActive(false);
            EngineHost.Step();
            orc.gameObject.SetActive(true);
            // Hits are collected only after reactivation, so only strikes from the resumed fight
            // count.
            List<int> hits = PlayerHits();
            Run(3f);

            Assert.NotEmpty(hits);
        }

        [Fact]
        public void ARangedEnemyKeepsItsDistanceAndItsProjectileHurtsThePlayerAndIsDestroyed()
        {
            EnemyAIBase mage = Wilds("Orc Mage");
            Player.transform.position = mage.transform.position + new Vector3(0f, 0f, -8f);
            List<int> hits = PlayerHits();
            bool flew = false;
            // Up to 240 steps, stopping at the first hit; flew records whether an EnemyProjectile
            // existed at any step.
            for (int i = 0; i < 240 && hits.Count == 0; i++)
            {
                EngineHost.Step();
                flew |= Projectiles<EnemyProjectile>().Length > 0;
            }

            Assert.True(flew);
            // Exactly one hit, of 12.
            Assert.Equal(new[] { 12 }, hits);
            // One more step gives the destroyed projectile time to go, since Unity removes
            // destroyed objects at the end of a frame.
            EngineHost.Step();
            Assert.Empty(Projectiles<EnemyProjectile>());
            // Staying more than 5 apart after starting at 8 shows the mage did not close in.
            Assert.True(Vector3.Distance(mage.transform.position, Player.transform.position) > 5f);
        }

        // The rig's no-shooting zone, put between them, is a trigger volume: the bolts cross it.
        [Fact]
        public void TheSkeletonVolleyLeavesAsThreeBoltsThatDoNotHitOneAnother()
        {
            EnemyAIBase warrior = Wilds("Skeleton Warrior");
            Player.transform.position = warrior.transform.position + new Vector3(0f, 0f, -9f);
            // Moves the camp's zone halfway along the 9 units between the warrior and the player.
            GameObject.Find("Scout Camp No Shooting Zone").transform.position = warrior.transform.position + new Vector3(0f, 1f, -4.5f);
            List<int> hits = PlayerHits();
            int inFlight = 0;
            for (int i = 0; i < 120 && hits.Count == 0; i++)
            {
                EngineHost.Step();
                // Tracks the largest number of projectiles alive at once; it must reach 3, and the
                // player must take a single hit of 10.
                inFlight = Mathf.Max(inFlight, Projectiles<EnemyProjectile>().Length);
            }

            Assert.Equal(3, inFlight);
            Assert.Equal(new[] { 10 }, hits);
        }

        [Fact]
        public void TheBeholderFiresAFanOfThreeFireballsTenDegreesApart()
        {
            EnemyAIBase beholder = Wilds("Beholder");
            Player.transform.position = beholder.transform.position + new Vector3(0f, 0f, -8f);
            var headings = new Dictionary<int, float>();
            // Records each new fireball's heading the first step it is seen, stopping once three
            // are known or after 600 steps.
            for (int i = 0; i < 600 && headings.Count < 3; i++)
            {
                EngineHost.Step();
                foreach (EnemyProjectile shot in Projectiles<EnemyProjectile>())
                {
                    Vector3 velocity = shot.GetComponent<Rigidbody>().linearVelocity;
                    if (!headings.ContainsKey(shot.GetInstanceID()))
                    {
                        // Atan2(x, z) gives the angle from +z toward +x in degrees: a velocity of
                        // (0,0,1) gives 0, and (1,0,1) gives 45.
                        headings[shot.GetInstanceID()] = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;
                    }
                }
            }

            float[] fan = headings.Values.Take(3).ToArray();
            Assert.Equal(3, fan.Length);
            // fan[1] is the reference heading. DeltaAngle(a, b) is b minus a, wrapped, so headings
            // of -10, 0 and 10 give -10 and +10, both inside the ranges.
            Assert.InRange(Mathf.DeltaAngle(fan[1], fan[0]), -11f, -9f);
            Assert.InRange(Mathf.DeltaAngle(fan[1], fan[2]), 9f, 11f);
        }

        [Fact]
        public void AChargedShotExplodesOnEveryoneOfAnotherFactionInItsRadius()
        {
            // Rowan and the slime are the only combatants kept active.
            EnemyAIBase rowan = Wilds("Rowan", "Slime");
            EnemyAIBase slime = Ai("Slime");
            Hold(rowan, slime);
            // The player, Rowan and the slime each stand 1.2 units from the blast point, on
            // different sides of it.
            Vector3 blast = new Vector3(30f, 0f, 30f);
            Player.transform.position = blast + new Vector3(1.2f, 0f, 0f);
            rowan.transform.position = blast + new Vector3(-1.2f, 0f, 0f);
            slime.transform.position = blast + new Vector3(0f, 0f, 1.2f);
            ChargedEnemyProjectile shot = Object.Instantiate(EnemyKit.ChargedProjectilePrefab("Charged", 10, 2.5f), blast + Vector3.up * 2f, Quaternion.identity);
            // The shot has a null owner and the Enemy faction, and falls straight down from 2
            // units above the point.
            shot.Initialize(null, CombatFaction.Enemy, Vector3.down, 18, 15f);
            Run(0.5f);

            // The player loses exactly 10; Rowan's and the slime's health are checked as absolute
            // values.
            Assert.Equal(Player.GetComponent<PlayerHealth>().MaxHealth - 10, Player.GetComponent<PlayerHealth>().CurrentHealth);
            Assert.Equal(110, rowan.GetComponent<HealthComponent>().CurrentHealth);
            Assert.Equal(30, slime.GetComponent<HealthComponent>().CurrentHealth);
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // shot was destroyed.
            Assert.True(shot == null);
        }

        [Fact]
        public void AHitEnemyStaggersAndTurnsOnItsAttackerThenDiesAndIsRemoved()
        {
            EnemyAIBase slime = Wilds("Slime");
            Player.transform.position = FarAway;
            // Waits up to 900 steps for the slime to reach PatrolWaiting before the player is
            // placed.
            for (int i = 0; i < 900 && slime.CurrentState != EnemyAIState.PatrolWaiting; i++)
            {
                EngineHost.Step();
            }

            Place(slime.transform.position + new Vector3(0f, 0f, -11f));
            // At 11 units the slime has not picked the player yet, so the retarget below comes
            // from the hit.
            Assert.Null(slime.Target);

            Assert.True(ShootAt(slime));
            Assert.Equal(EnemyAIState.Hit, slime.CurrentState);
            Assert.Equal(Player.transform, slime.Target);
            Assert.Contains("Hit", slime.GetComponent<Animator>().FiredTriggers);

            // At most 6 more shots, stopping as soon as the slime is Dead.
            for (int shot = 0; shot < 6 && slime.CurrentState != EnemyAIState.Dead; shot++)
            {
                ShootAt(slime);
            }

            Assert.Equal(EnemyAIState.Dead, slime.CurrentState);
            Assert.Contains("Death", slime.GetComponent<Animator>().FiredTriggers);
            Assert.All(slime.GetComponentsInChildren<Collider>(), collider => Assert.False(collider.enabled));
            // The slime still exists after 3 seconds but is gone by 3.6, which brackets the
            // removal delay.
            Run(3f);
            Assert.True(slime != null);
            Run(0.6f);
            Assert.True(slime == null);
        }

        [Fact]
        public void WhileADialogueRunsEveryEnemyStandsStillAndDealsNoDamage()
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            Player.transform.position = orc.transform.position + new Vector3(0f, 0f, -1.5f);
            List<int> hits = PlayerHits();
            // The first 2 seconds confirm the orc does land hits before the dialogue starts.
            Run(2f);
            Assert.NotEmpty(hits);

            DialogueRunner runner = Find<DialogueRunner>();
            Assert.True(runner.TryStartDialogue(DialogueData.CreateRuntime("test", "Rowan", true, true, "Wait.", "Listen.")));
            // Cleared after the dialogue starts, so only hits taken during it count.
            hits.Clear();
            Vector3 frozenAt = orc.transform.position;
            Run(4f);

            Assert.True(DialogueRunner.IsAnyDialogueRunning);
            Assert.Empty(hits);
            Assert.Equal(EnemyAIState.Idle, orc.CurrentState);
            Assert.Null(orc.Target);
            // Exact equality: not even a small drift is allowed while frozen.
            Assert.Equal(frozenAt, orc.transform.position);

            // After the dialogue stops, the orc must land hits again within 3 seconds.
            runner.StopDialogue();
            Run(3f);
            Assert.NotEmpty(hits);
        }

        [Fact]
        public void TheChestMimicSleepsWakesForANearPlayerFightsAndSleepsAgainAtHome()
        {
            EnemyAIBase chest = Wilds("Chest Mimic");
            // At 5 units the chest stays Dormant; moving to 2.5 units wakes it.
            Player.transform.position = chest.transform.position + new Vector3(0f, 0f, -5f);
            Run(1f);
            Assert.Equal(EnemyAIState.Dormant, chest.CurrentState);

            List<int> hits = PlayerHits();
            Player.transform.position = chest.transform.position + new Vector3(0f, 0f, -2.5f);
            Run(3f);
            Assert.Contains("WakeUp", chest.GetComponent<Animator>().FiredTriggers);
            Assert.NotEmpty(hits);

            Player.transform.position = FarAway;
            // After 20 seconds away it is awake but idle; after 20 more it is Dormant again and
            // within 0.35 of its home.
            Run(20f);
            Assert.Equal(EnemyAIState.AwakeIdle, chest.CurrentState);
            Run(20f);
            Assert.Equal(EnemyAIState.Dormant, chest.CurrentState);
            Assert.True(Vector3.Distance(chest.transform.position, chest.HomePosition) <= 0.35f);
        }

        [Fact]
        public void ADyingEnemyDropsItsLootAndEPicksUpTheGoldIntoProgress()
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            Place(orc.transform.position + new Vector3(0f, 0f, -11f));
            int goldBefore = ProgressManager.EnsureInstance().Gold;
            // Up to 8 shots, stopping once the orc is Dead.
            for (int shot = 0; shot < 8 && orc.CurrentState != EnemyAIState.Dead; shot++)
            {
                ShootAt(orc);
            }

            LootPickup[] drops = Object.FindObjectsByType<LootPickup>(FindObjectsSortMode.None);
            // One or two drops, each between 0.3 and 1 unit from the orc.
            Assert.InRange(drops.Length, 1, 2);
            Assert.All(drops, drop => Assert.InRange(Vector3.Distance(drop.transform.position, orc.transform.position), 0.3f, 1f));

            // Subtracting the drop's own y puts the player at height 0, 0.3 units east of the
            // first drop.
            Player.transform.position = drops[0].transform.position + new Vector3(0.3f, -drops[0].transform.position.y, 0f);
            Run(0.5f);
            CommandHost.Hold("e", 0f);
            Run(2f);

            Assert.Equal(goldBefore + 10, ProgressManager.EnsureInstance().Gold);
            // Exactly one pickup is gone after the press.
            Assert.Equal(drops.Length - 1, Object.FindObjectsByType<LootPickup>(FindObjectsSortMode.None).Length);
        }

        [Theory]
        [InlineData(LootPickupType.Arrows, 2)]
        [InlineData(LootPickupType.Arrows, 0)]
        [InlineData(LootPickupType.HealingPotion, 1)]
        [InlineData(LootPickupType.HealingPotion, 0)]
        public void APickupFillsUpToItsCapAndAFullInventoryLeavesItLying(LootPickupType type, int room)
        {
            Wilds();
            PlayerCrossbowShooter shooter = Player.GetComponent<PlayerCrossbowShooter>();
            ProgressManager progress = ProgressManager.EnsureInstance();
            // For example, Arrows with room 2 sets ammo to MaxAmmo - 2 and potions to 4.
            shooter.SetAmmo(shooter.MaxAmmo - (type == LootPickupType.Arrows ? room : 0));
            progress.SetHealingPotions(4 - (type == LootPickupType.HealingPotion ? room : 0));
            GameObject pickup = Object.Instantiate(EnemyKit.PickupPrefab("Loot", type, 6), Player.transform.position + Vector3.right * 0.5f, Quaternion.identity);
            Run(0.5f);
            CommandHost.Hold("e", 0f);

            // The pickup is destroyed exactly when there was room, and either way both counts end
            // at their caps.
            Assert.Equal(room > 0, pickup == null);
            Assert.Equal(shooter.MaxAmmo, shooter.CurrentAmmo);
            Assert.Equal(4, progress.HealingPotions);
        }

        [Fact]
        public void ACompanionFindsAnEnemyDamagesItAndStepsAwayFromItsAttack()
        {
            EnemyAIBase rowan = Wilds("Rowan", "Orc Brute");
            EnemyAIBase orc = Ai("Orc Brute");
            // CombatTargetIgnore on the player leaves Rowan as the orc's only possible target.
            Player.AddComponent<CombatTargetIgnore>();
            // Puts Rowan and the orc 6 units apart, between their homes.
            Meet(rowan, orc, 6f);
            var factions = new List<CombatFaction>();
            // Records the faction behind every hit on the orc; each must be Player, which shows
            // Rowan's hits count as the player's side.
            orc.GetComponent<HealthComponent>().OnDamaged += info => factions.Add(info.SourceFaction);
            bool evaded = false;
            for (int i = 0; i < 360; i++)
            {
                EngineHost.Step();
                // evaded is set if, at any step, the orc is attacking Rowan while Rowan is in
                // Reposition.
                evaded |= orc.IsPerformingAttack && orc.Target == rowan.transform && rowan.CurrentState == EnemyAIState.Reposition;
            }

            Assert.Equal(orc.transform, rowan.Target);
            Assert.NotEmpty(factions);
            Assert.All(factions, faction => Assert.Equal(CombatFaction.Player, faction));
            Assert.True(evaded);
        }

        [Fact]
        public void AKnockedDownCompanionStaysAndEnemiesIgnoreIt()
        {
            EnemyAIBase rowan = Wilds("Rowan", "Orc Brute");
            EnemyAIBase orc = Ai("Orc Brute");
            // The player is sent away so that Rowan is the only target near the orc.
            Player.transform.position = FarAway;
            Meet(rowan, orc, 3f);
            Run(1f);
            Assert.Equal(rowan.transform, orc.Target);

            // 999 damage knocks Rowan down.
            rowan.GetComponent<HealthComponent>().TakeDamage(999);
            Run(5f);

            // Rowan still exists after 5 seconds: a downed companion is not removed the way the
            // dead slime was.
            Assert.True(rowan != null);
            Assert.Equal(EnemyAIState.Dead, rowan.CurrentState);
            Assert.Contains("Knockdown", rowan.GetComponent<Animator>().FiredTriggers);
            Assert.Null(orc.Target);
        }

        [Fact]
        public void AnAllyFireballPassesThroughThePlayerAndHitsTheEnemyBehind()
        {
            EnemyAIBase eliara = Wilds("Eliara", "Slime");
            EnemyAIBase slime = Ai("Slime");
            // Both are held so that only the shot moves.
            Hold(eliara, slime);
            Player.transform.position = new Vector3(30f, 0f, 30f);
            // The shot starts at z 28 heading +z, so it reaches the player at 30 before the slime
            // at 33.
            slime.transform.position = new Vector3(30f, 0f, 33f);
            EnemyProjectile prefab = EnemyKit.Attack(eliara, "farAttack").projectilePrefab;
            EnemyProjectile shot = Object.Instantiate(prefab, new Vector3(30f, 0.5f, 28f), Quaternion.identity);
            // The owner is Eliara and the faction is Player; 8 and 13 are passed as given.
            shot.Initialize(eliara.transform, CombatFaction.Player, Vector3.forward, 8, 13f);
            Run(1f);

            Assert.IsType<AllyProjectile>(prefab);
            Assert.Equal(Player.GetComponent<PlayerHealth>().MaxHealth, Player.GetComponent<PlayerHealth>().CurrentHealth);
            // The player's health is unchanged, and the slime's health is checked as an absolute
            // value.
            Assert.Equal(22, slime.GetComponent<HealthComponent>().CurrentHealth);
            Assert.True(shot == null);
        }

        [Fact]
        public void PushProtectionKeepsAnNpcBodyInPlaceAndRefusesACombatant()
        {
            EnemyAIBase rowan = Wilds("Rowan");
            Rigidbody scout = GameObject.Find("Wounded Scout").GetComponent<Rigidbody>();
            Vector3 at = scout.position;
            // An impulse of 50 to the right; a second later the body is kinematic and sits exactly
            // where it started.
            scout.AddForce(Vector3.right * 50f, ForceMode.Impulse);
            Run(1f);
            Assert.True(scout.isKinematic);
            Assert.Equal(at, scout.position);

            // Added to a combatant, the component must end up disabled and leave a log line naming
            // itself.
            NpcPushProtection misplaced = rowan.gameObject.AddComponent<NpcPushProtection>();
            Assert.False(misplaced.enabled);
            Assert.Contains(Log, line => line.Contains("NpcPushProtection"));
        }

        [Theory]
        [InlineData(1.5f, true)]
        [InlineData(5f, false)]
        public void StealthHidesThePlayerFromAnOrdinaryEnemyBeyondTheRevealDistance(float distance, bool stillTargeted)
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            Hold(orc);
            SceneKit.Set(orc.GetComponent<EnemyVisibility>(), "stealthRevealDistance", 2f);
            Player.transform.position = orc.transform.position + new Vector3(0f, 0f, -distance);
            orc.enabled = true;
            Run(0.2f);
            // The target is acquired before stealth is switched on.
            Assert.Equal(Player.transform, orc.Target);

            CommandHost.Hold("leftShift", 0f);
            Assert.True(Player.GetComponent<PlayerStealthAbility>().IsStealthActive);
            Run(0.2f);
            Assert.Equal(stillTargeted, orc.Target == Player.transform);
        }

        [Fact]
        public void AnIgnoredTargetIsNeverChosenOrHit()
        {
            EnemyAIBase orc = Wilds("Orc Brute");
            Player.AddComponent<CombatTargetIgnore>();
            // 1.5 units is the distance the melee tests use to get hits; here none may land.
            Player.transform.position = orc.transform.position + new Vector3(0f, 0f, -1.5f);
            List<int> hits = PlayerHits();
            Run(3f);

            Assert.Null(orc.Target);
            Assert.Empty(hits);
        }

        /// <summary>Boots the Wilds and leaves only the named combatants active; returns the first.</summary>
        private static EnemyAIBase Wilds(params string[] keep)
        {
            Boot(GameScenes.Wilds);
            foreach (EnemyAIBase ai in Object.FindObjectsByType<EnemyAIBase>(FindObjectsSortMode.None))
            {
                if (!keep.Contains(ai.name))
                {
                    ai.gameObject.SetActive(false);
                }
            }

            // Wilds() with no names leaves every AI inactive and returns null.
            return keep.Length > 0 ? Ai(keep[0]) : null;
        }

        /// <summary>Switches these AIs off where they stand.</summary>
        private static void Hold(params EnemyAIBase[] ais)
        {
            foreach (EnemyAIBase ai in ais)
            {
                ai.enabled = false;
                // ResetPath clears any path already set, so the agent has nothing to follow while
                // the script is off.
                ai.GetComponent<NavMeshAgent>().ResetPath();
            }
        }

        /// <summary>Puts a companion and an enemy that far apart between their homes, inside both leashes.</summary>
        private static void Meet(EnemyAIBase ally, EnemyAIBase enemy, float distance)
        {
            // For example, homes at (0,0,0) and (10,0,0) with distance 6 give middle (5,0,0) and
            // apart (3,0,0), putting the ally at (2,0,0) and the enemy at (8,0,0).
            Vector3 middle = (ally.HomePosition + enemy.HomePosition) * 0.5f;
            Vector3 apart = (enemy.HomePosition - ally.HomePosition).normalized * (distance * 0.5f);
            // Warp moves the agents to those points.
            ally.GetComponent<NavMeshAgent>().Warp(middle - apart);
            enemy.GetComponent<NavMeshAgent>().Warp(middle + apart);
        }

        /// <summary>Moves the player there with the camera, as a spawn does.</summary>
        private static void Place(Vector3 position)
        {
            Player.transform.position = position;
            Find<TopDownCameraFollow>().SnapToTarget();
        }

        /// <summary>Aims the crossbow at the enemy and shoots; true once the bolt has hurt it (within a second).</summary>
        private static bool ShootAt(EnemyAIBase enemy)
        {
            HealthComponent health = enemy.GetComponent<HealthComponent>();
            int before = health.CurrentHealth;
            // Points the aim at the enemy's ground position; the bolt's height is left to the
            // shooter.
            CommandHost.Aim(enemy.transform.position.x, enemy.transform.position.z);
            // The button is held for one step and then released, which makes one click.
            InputHost.Press("leftButton");
            EngineHost.Step();
            InputHost.Release("leftButton");
            // Waits up to 60 steps for the health to drop; returns false if the enemy was not
            // hurt.
            for (int i = 0; i < 60 && health.CurrentHealth == before; i++)
            {
                EngineHost.Step();
            }

            return health.CurrentHealth < before;
        }

        /// <summary>
        /// GameObject.Find returns only active objects, so the name must belong to a combatant that
        /// Wilds kept.
        /// </summary>
        private static EnemyAIBase Ai(string name) => GameObject.Find(name).GetComponent<EnemyAIBase>();

        /// <summary>
        /// Returns every active instance, in no sorted order.
        /// </summary>
        private static T[] Projectiles<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        private static List<int> PlayerHits()
        {
            var hits = new List<int>();
            // The subscription lasts for the rest of the test; tests clear the list to start
            // counting again.
            Player.GetComponent<PlayerHealth>().OnDamaged += amount => hits.Add(amount);
            return hits;
        }
    }
}
