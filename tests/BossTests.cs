/*
 * Tests boss and summon behaviour, each in a throwaway scene named "Arena" that Arena registers,
 * builds and boots. The scene is the Wilds world, player and dialogue rigs plus whatever the given
 * factory makes, and Arena hands back that object's ConsequenceBossAI. Tests advance time with
 * Run, EngineHost.Step or EngineHost.RunUntil and read results through shared helpers. PlayerHits
 * records damage dealt to the player from the moment it is called, and Summons and SummonKinds
 * find the live SummonedEnemyRuntime objects. Most tests activate the boss and call AllowCombat
 * themselves, so they control when fighting may begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Bosses and summons (issue 7), each tried in a small arena built as a scene file would hold it: the ground,
    /// the player rig and the boss from BossRig.
    /// </summary>
    public sealed class BossTests : TestWorld
    {
        [Fact]
        public void ABossPlaysItsIntroductionAndStaysStillUntilCombatIsAllowed()
        {
            ConsequenceBossAI boss = Arena(() => BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, 0f, 6f), null));
            // Records the order in which the two UnityEvents fire; SceneKit.Get reads them from
            // the boss's private fields by name.
            var events = new List<string>();
            ((UnityEvent)SceneKit.Get(boss, "onIntroductionStarted")).AddListener(() => events.Add("started"));
            ((UnityEvent)SceneKit.Get(boss, "onIntroductionFinished")).AddListener(() => events.Add("finished"));
            // Subscribing before activation means any damage during the introduction would show up
            // here.
            List<int> hits = PlayerHits();
            Vector3 start = boss.transform.position;

            boss.gameObject.SetActive(true);
            // One step after activation is enough for the start event but not the finish, which
            // needs the three seconds below.
            EngineHost.Step();
            Assert.Equal(new[] { "started" }, events);
            Run(3f);
            Assert.Equal(new[] { "started", "finished" }, events);
            Assert.Contains("Introduction", boss.GetComponent<Animator>().FiredTriggers);
            // An unchanged position and no hits show that, without AllowCombat, the boss neither
            // moves nor attacks once the introduction is over.
            Assert.Equal(start, boss.transform.position);
            Assert.Empty(hits);

            boss.AllowCombat();
            Run(4f);
            // Accepts either of the two damage amounts the boss's hits can deal in four seconds of
            // combat.
            Assert.Contains(hits, amount => amount == 16 || amount == 24);

            boss.DisableCombat();
            EngineHost.Step();
            // The position is taken one step after DisableCombat, so the frame in which the change
            // takes effect is left out of the stillness check.
            Vector3 stopped = boss.transform.position;
            Run(2f);
            Assert.Null(boss.Target);
            Assert.Equal(stopped, boss.transform.position);
        }

        [Fact]
        public void InCombatTheBossSummonsItsSlimesWhichFightThePlayerUntilCleared()
        {
            ConsequenceBossAI boss = Arena(() => BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, 0f, 9f), null));
            boss.gameObject.SetActive(true);
            boss.AllowCombat();
            Run(1.5f);
            // Created after 1.5 seconds, so damage taken before this point is not counted.
            List<int> hits = PlayerHits();
            Run(1.5f);

            SummonedEnemyRuntime[] summons = Summons();
            Assert.Contains("Summon", boss.GetComponent<Animator>().FiredTriggers);
            Assert.Equal(3, summons.Length);
            Assert.All(summons, summon =>
            {
                Assert.IsType<SlimeAI>(summon.GetComponent<EnemyAIBase>());
                Assert.InRange(Vector3.Distance(summon.transform.position, boss.transform.position), 1.5f, 4.5f);
            });

            Run(4f);
            Assert.Contains(summons, summon => summon.GetComponent<EnemyAIBase>().Target == Player.transform);
            // 8 or 10 are the slimes' damage amounts, unlike the boss's 16 or 24 above.
            Assert.Contains(hits, amount => amount == 8 || amount == 10);

            boss.GetComponent<EnemySummoner>().ClearSummons(true);
            // The step lets the removal take effect before Summons searches again.
            EngineHost.Step();
            Assert.Empty(Summons());
        }

        /// <summary>
        /// Three cases: an unknown id fails, the default profile fails with the boss 10 units above
        /// the ground, and the default profile at ground level summons three.
        /// </summary>
        [Theory]
        [InlineData("unknown", 0f, false)]
        [InlineData("default", 10f, false)]
        [InlineData("default", 0f, true)]
        public void AProfileRequestFailsForAnUnknownIdOrWhenNothingCanStandOnTheGround(string profile, float height, bool summoned)
        {
            ConsequenceBossAI boss = Arena(() => BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, height, 20f), null));
            EnemySummoner summoner = boss.GetComponent<EnemySummoner>();

            Assert.Equal(summoned, summoner.RequestProfile(profile));
            Assert.Equal(summoned ? 3 : 0, Summons().Length);
        }

        [Fact]
        public void ForgottenSummonsStayAndAStoppedSummonNoLongerFights()
        {
            ConsequenceBossAI boss = Arena(() => BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, 0f, 4f), null));
            EnemySummoner summoner = boss.GetComponent<EnemySummoner>();
            summoner.RequestProfile("default");
            // ClearSummons(false) lets go of the summons without removing them, so the
            // ClearSummons(true) that follows has nothing left to remove.
            summoner.ClearSummons(false);
            summoner.ClearSummons(true);
            EngineHost.Step();
            SummonedEnemyRuntime[] summons = Summons();
            Assert.Equal(3, summons.Length);

            foreach (SummonedEnemyRuntime summon in summons)
            {
                // After StopSummon each summon's AI must be disabled and deal no damage over three
                // seconds.
                summon.StopSummon();
            }

            List<int> hits = PlayerHits();
            Run(3f);
            Assert.All(summons, summon => Assert.False(summon.GetComponent<EnemyAIBase>().enabled));
            Assert.Empty(hits);
        }

        [Theory]
        [InlineData(typeof(TwistedKnightBossAI), 24)]
        [InlineData(typeof(CursedHunterBossAI), 22)]
        public void TheMeleeBossesHitFromTheirLongReachForTheirPresetDamage(Type kind, int heavyDamage)
        {
            // Both branches place the boss 4.5 units out, so a hit recorded beyond 4 units comes
            // from its long reach rather than from closing in.
            Func<GameObject> build = kind == typeof(TwistedKnightBossAI)
                ? () => BossRig.ConsequenceBoss<TwistedKnightBossAI>("Boss", new Vector3(0f, 0f, 4.5f), null)
                : () => BossRig.ConsequenceBoss<CursedHunterBossAI>("Boss", new Vector3(0f, 0f, 4.5f), null);
            ConsequenceBossAI boss = Arena(build);
            // Removing the summoner leaves only melee attacks as possible damage sources.
            UnityEngine.Object.DestroyImmediate(boss.GetComponent<EnemySummoner>());
            boss.gameObject.SetActive(true);
            boss.AllowCombat();
            var reach = new List<float>();
            // Subscribed before PlayerHits, so reach[i] and hits[i] describe the same damage
            // event.
            Player.GetComponent<PlayerHealth>().OnDamaged += amount => reach.Add(Vector3.Distance(boss.transform.position, Player.transform.position));
            List<int> hits = PlayerHits();
            Run(5f);

            Assert.NotEmpty(hits);
            Assert.Equal(heavyDamage, hits[0]);
            Assert.True(reach[0] > 4f);
        }

        [Fact]
        public void ThePlayerShadowChangesPhaseWithItsHealthSummonsOncePerPhaseShootsAndRepositions()
        {
            GameObject prefab = null;
            // The factory returns null, so Arena's result is discarded; it only captures the
            // prefab while the scene is built, and the prefab is instantiated once the scene is
            // running.
            Arena(() => { prefab = BossRig.ShadowBossPrefab(); return null; });
            PlayerShadowBossAI shadow = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, 0f, 9f), Quaternion.Euler(0f, 180f, 0f)).GetComponent<PlayerShadowBossAI>();
            var phases = new List<int>();
            ((ShadowPhaseEvent)SceneKit.Get(shadow, "onPhaseChanged")).AddListener(phases.Add);
            EnemySummoner summoner = shadow.GetComponent<EnemySummoner>();
            HealthComponent health = shadow.GetComponent<HealthComponent>();
            bool repositioned = false;
            // Steps frame by frame and latches whether any frame was in Reposition, which a single
            // check after a long run could miss.
            void Watch(float seconds)
            {
                for (int i = 0; i < seconds * EngineHost.FrameRate; i++)
                {
                    EngineHost.Step();
                    repositioned |= shadow.CurrentState == EnemyAIState.Reposition;
                }
            }

            shadow.AllowCombat();
            Watch(5f);
            Assert.Equal(new[] { "Slime", "Slime", "Slime" }, SummonKinds());
            summoner.ClearSummons(true);

            // Each 80-point hit moves the shadow one phase on, giving phases 2 and 3; the 240 heal
            // brings it back to 1, making the expected sequence 2, 3, 1.
            health.TakeDamage(new DamageInfo(80, Player, CombatFaction.Player, shadow.transform.position, Vector3.back));
            Watch(6f);
            // SummonKinds sorts by name, which puts Beholder ahead of Slime in the next check.
            Assert.Equal(new[] { "Beholder" }, SummonKinds());
            summoner.ClearSummons(true);

            health.TakeDamage(new DamageInfo(80, Player, CombatFaction.Player, shadow.transform.position, Vector3.back));
            Watch(6f);
            Assert.Equal(new[] { "Beholder", "Slime", "Slime" }, SummonKinds());
            summoner.ClearSummons(true);

            health.Heal(240);
            Watch(8f);
            // Returning to phase 1 summons nothing, so over the whole test the Summon trigger
            // fires exactly three times.
            Assert.Empty(SummonKinds());
            Assert.Equal(new[] { 2, 3, 1 }, phases);
            IReadOnlyList<string> triggers = shadow.GetComponent<Animator>().FiredTriggers;
            Assert.Contains("Shoot", triggers);
            Assert.Contains("ChargedShoot", triggers);
            Assert.Equal(3, triggers.Count(trigger => trigger == "Summon"));
            Assert.True(repositioned);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ABossKilledDuringItsSummonWindUpSummonsNothing(bool playerShadow)
        {
            ConsequenceBossAI boss = Arena(() => playerShadow
                ? UnityEngine.Object.Instantiate(BossRig.ShadowBossPrefab(), new Vector3(0f, 0f, 9f), Quaternion.identity)
                : BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, 0f, 9f), null));
            boss.gameObject.SetActive(true);
            boss.AllowCombat();
            IReadOnlyList<string> triggers = boss.GetComponent<Animator>().FiredTriggers;
            // This loop has no frame limit; it ends only once the Summon trigger has fired.
            while (!triggers.Contains("Summon"))
            {
                EngineHost.Step();
            }

            // 1000 damage kills the boss during the wind-up, and two more seconds show that no
            // summon appears afterwards.
            boss.GetComponent<HealthComponent>().TakeDamage(new DamageInfo(1000, Player, CombatFaction.Player, boss.transform.position, Vector3.back));
            Run(2f);

            Assert.Empty(Summons());
        }

        [Fact]
        public void ABossSwitchedOffDuringItsSummonFightsAgainWhenSwitchedBackOn()
        {
            ConsequenceBossAI boss = Arena(() => BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, 0f, 6f), null));
            boss.gameObject.SetActive(true);
            boss.AllowCombat();
            // RunUntil gives up after five seconds, so the assertion fails if no summon starts by
            // then.
            Assert.True(EngineHost.RunUntil(() => boss.IsSummoning, 5f));

            // Deactivating mid-summon and reactivating after one step, with AllowCombat called
            // again, must leave the boss out of the summon state and attacking again.
            boss.gameObject.SetActive(false);
            EngineHost.Step();
            boss.gameObject.SetActive(true);
            boss.AllowCombat();
            List<int> hits = PlayerHits();
            Run(4f);

            Assert.False(boss.IsSummoning);
            Assert.Contains(hits, amount => amount == 16 || amount == 24);
        }

        [Fact]
        public void TheBossBarShowsTheNameAndFollowsTheBossHealthUntilHidden()
        {
            ConsequenceBossAI boss = Arena(() => BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, 0f, 20f), null));
            BossEncounterPresentation bar = SceneKit.Node("Boss Encounter Presentation").AddComponent<BossEncounterPresentation>();
            HealthComponent health = boss.GetComponent<HealthComponent>();
            boss.gameObject.SetActive(true);
            EngineHost.Step();

            // The panel is filled from the name and HealthComponent passed here; 1.5 seconds later
            // it shows 320/320 and a full slider.
            bar.ShowBoss("Twisted Knight", health);
            Run(1.5f);
            var panel = (GameObject)SceneKit.Get(bar, "rootPanel");
            var slider = (Slider)SceneKit.Get(bar, "healthSlider");
            var value = (TMP_Text)SceneKit.Get(bar, "healthValueText");
            Assert.True(panel.activeInHierarchy);
            Assert.Equal("Twisted Knight", ((TMP_Text)SceneKit.Get(bar, "bossNameText")).text);
            Assert.Equal("320/320", value.text);
            Assert.Equal(1f, slider.value, 3);

            health.TakeDamage(new DamageInfo(80, Player, CombatFaction.Player, boss.transform.position, Vector3.forward));
            Run(1f);
            Assert.Equal("240/320", value.text);
            // 240 of 320 left gives a slider value of 240 / 320 = 0.75.
            Assert.Equal(0.75f, slider.value, 3);

            bar.HideBoss();
            // After HideBoss, further damage must not refresh the text, which stays at 240/320.
            health.TakeDamage(new DamageInfo(80, Player, CombatFaction.Player, boss.transform.position, Vector3.forward));
            Assert.False(panel.activeSelf);
            Assert.Equal("240/320", value.text);
        }

        [Fact]
        public void StealthDoesNotHideThePlayerFromABoss()
        {
            ConsequenceBossAI boss = Arena(() => BossRig.ConsequenceBoss("Twisted Knight", new Vector3(0f, 0f, 6f), null));
            boss.gameObject.SetActive(true);
            boss.AllowCombat();
            Run(2f);
            // leftShift turns stealth on, as the next assertion confirms; the boss must still have
            // the player as its target half a second later.
            CommandHost.Hold("leftShift", 0f);
            Assert.True(Player.GetComponent<PlayerStealthAbility>().IsStealthActive);
            Run(0.5f);
            Assert.Equal(Player.transform, boss.Target);
        }

        /// <summary>Registers and boots a small scene: ground, the player rig (as in the Wilds) and the boss built.</summary>
        private static ConsequenceBossAI Arena(Func<GameObject> boss)
        {
            GameObject built = null;
            // The builder runs inside Boot, so built is set only once the scene has loaded; it is
            // captured here so Arena can return it.
            EngineHost.RegisterScene("Arena", () =>
            {
                var context = new SceneContext(GameScenes.Wilds);
                WorldRig.Build(context);
                PlayerRig.Build(context);
                DialogueRig.Build(context);
                built = boss();
            });
            Boot("Arena");
            // A factory that returns null yields a null boss.
            return built != null ? built.GetComponent<ConsequenceBossAI>() : null;
        }

        private static SummonedEnemyRuntime[] Summons() =>
            UnityEngine.Object.FindObjectsByType<SummonedEnemyRuntime>(FindObjectsSortMode.None);

        private static string[] SummonKinds() =>
            Summons().Select(summon => summon.name.Replace("(Clone)", string.Empty)).OrderBy(name => name).ToArray();

        private static List<int> PlayerHits()
        {
            var hits = new List<int>();
            // The handler stays subscribed for the rest of the test, so the returned list keeps
            // filling as damage arrives.
            Player.GetComponent<PlayerHealth>().OnDamaged += amount => hits.Add(amount);
            return hits;
        }
    }
}
