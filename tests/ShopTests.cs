/*
 * Scene checks of the two shop windows in the Hub, the blacksmith and the ability table, plus the
 * inventory HUD. Each test boots the Hub on a save from ProgressWorld, walks to a station by
 * holding a direction for a set time, presses E, then clicks named buttons. It asserts on gold,
 * upgrade levels, the player components the upgrades feed, and the feedback text. Some cases call
 * UpgradeWindowController or ProgressManager directly to reach states that a disabled button would
 * block. Price, capacity and clamp rules are checked in tables, with worked gold and arrow counts.
 */
using System.Linq;
using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Issue 8: the blacksmith and the ability table, their upgrades and supplies, and the inventory HUD.</summary>
    public sealed class ShopTests : ProgressWorld
    {
        /// <summary>Walks to the ability table (east of the save point) and presses E.</summary>
        private static void OpenAbilityTable()
        {
            // Holding D for 1.8 s goes further east than the 0.8 s walk used for the save point,
            // reaching the table.
            CommandHost.Hold("d", 1.8f);
            Press("e");
            Run(0.1f);
            Assert.True(UpgradeWindowController.IsAnyOpen);
        }

        /// <summary>Walks west past the alchemist to the blacksmith, presses E and talks through his greeting.</summary>
        private static void OpenBlacksmith()
        {
            // Holding A for 2.4 s goes past the alchemist's 1.5 s walk. The window opens only
            // after his greeting has been talked through.
            CommandHost.Hold("a", 2.4f);
            Press("e");
            TalkThrough();
            Assert.True(UpgradeWindowController.IsAnyOpen);
        }

        /// <summary>
        /// Each panel's feedback label is named after the panel, as in AbilityFeedbackText or
        /// BlacksmithFeedbackText.
        /// </summary>
        private static string Feedback(string panel) => Text(panel + "FeedbackText").text;

        // Job 9: E opens the blacksmith's window after his greeting, once; Escape closes it and frees the player.
        [Fact]
        public void BlacksmithGreetsOnceThenOpensAndEscapeCloses()
        {
            BootHub();
            PlayerStoryLock storyLock = Player.GetComponent<PlayerStoryLock>();
            CommandHost.Hold("a", 2.4f);
            Press("e");
            Run(0.3f);
            // The first visit plays the first-meeting dialogue; the restart below expects the
            // repeat dialogue instead.
            Assert.Equal("blacksmith_first_meeting_runtime", CurrentDialogueId());
            TalkThrough();

            Assert.True(UpgradeWindowController.IsAnyOpen);
            Assert.True(Node("BlacksmithPanel").activeSelf);
            Assert.False(Node("AbilityPanel").activeSelf);
            Assert.True(Progress.BlacksmithIntroduced);
            // The open window locks the player through PlayerStoryLock.
            Assert.True(storyLock.IsLocked);

            Press("escape");
            Assert.False(UpgradeWindowController.IsAnyOpen);
            Assert.False(Node("BlacksmithPanel").activeSelf);
            Assert.False(storyLock.IsLocked);
            // Escape closes the window without also opening the pause menu.
            Assert.False(PauseMenuController.IsPaused);

            // Saving before the restart keeps the introduced flag, which is what selects the
            // repeat dialogue.
            Progress.SaveGame();
            Restart(GameScenes.Hub);
            Run(0.3f);
            CommandHost.Hold("a", 2.4f);
            Press("e");
            Run(0.3f);
            Assert.Equal("blacksmith_repeat_runtime", CurrentDialogueId());
        }

        private static string CurrentDialogueId()
        {
            // Single throws unless exactly one DialogueRunner is running.
            return UnityEngine.Object.FindObjectsByType<DialogueRunner>(FindObjectsSortMode.None).Single(runner => runner.IsRunning).CurrentDialogue.DialogueId;
        }

        // Job 9: the ability table opens its own panel at once; gamepad B closes it.
        [Fact]
        public void AbilityTableOpensItsPanelAndGamepadBCloses()
        {
            BootHub();
            InputHost.ConnectGamepad();
            OpenAbilityTable();

            Assert.True(Node("AbilityPanel").activeSelf);
            Assert.False(Node("BlacksmithPanel").activeSelf);
            Assert.True(Player.GetComponent<PlayerStoryLock>().IsLocked);

            // gamepad/buttonEast is the B button on the connected gamepad.
            Press("gamepad/buttonEast");
            Assert.False(UpgradeWindowController.IsAnyOpen);
            Assert.False(Player.GetComponent<PlayerStoryLock>().IsLocked);
        }

        // Job 10: the stealth upgrades are paid for, raise the level and reach the player at once; a max spends nothing.
        [Fact]
        public void StealthUpgradesSpendGoldAndApplyToThePlayer()
        {
            BootHub(data => data.gold = 200);
            PlayerStealthAbility stealth = Player.GetComponent<PlayerStealthAbility>();
            OpenAbilityTable();

            // The first duration upgrade costs 40 (200 → 160) and moves stealth to Level2.
            Assert.True(Click("StealthDurationButton"));
            Assert.Equal(160, Progress.Gold);
            Assert.Equal(1, Progress.StealthDurationUpgradeLevel);
            Assert.Equal(StealthLevel.Level2, stealth.CurrentLevel);
            Assert.Equal("Длительность незаметности увеличена.", Feedback("Ability"));

            // The second costs 80 (160 → 80) and reaches the maximum, so the button is disabled
            // and shows the max label.
            Assert.True(Click("StealthDurationButton"));
            Assert.Equal(80, Progress.Gold);
            Assert.Equal(StealthLevel.Level3, stealth.CurrentLevel);
            Assert.False(Node("StealthDurationButton").GetComponent<Button>().interactable);
            Assert.Equal("Максимальный уровень", Node("StealthDurationButton").GetComponentInChildren<TMP_Text>().text);

            // A direct call past the maximum only sets the message; gold stays at 80.
            Find<UpgradeWindowController>().UpgradeStealthDuration();
            Assert.Equal("Это улучшение уже достигло максимума.", Feedback("Ability"));
            Assert.Equal(80, Progress.Gold);

            // The recovery upgrade costs 60 (80 → 20).
            Assert.True(Click("StealthRecoveryButton"));
            Assert.Equal(20, Progress.Gold);
            Assert.True(stealth.RecoveryUpgradeApplied);
        }

        // Job 10: the blacksmith's crossbow upgrades reach the shooter; too little gold gives the message and spends nothing.
        [Fact]
        public void CrossbowUpgradesApplyAndLackOfGoldSpendsNothing()
        {
            BootHub(data => data.gold = 150);
            PlayerCrossbowShooter shooter = Player.GetComponent<PlayerCrossbowShooter>();
            OpenBlacksmith();

            // The quiver upgrade costs 40 (150 → 110) and raises max ammo from 24 to 36.
            Assert.True(Click("QuiverButton"));
            Assert.Equal(110, Progress.Gold);
            Assert.Equal(36, shooter.MaxAmmo);
            Assert.Equal("Вместимость колчана: 36", Text("QuiverStatusText").text);

            // The damage upgrade costs 70 (110 → 40).
            Assert.True(Click("DamageButton"));
            Assert.Equal(40, Progress.Gold);
            Assert.True(shooter.DamageUpgradeApplied);

            // The click succeeds but 40 gold is too little for the reload upgrade, so only the
            // message changes.
            Assert.True(Click("ReloadButton"));
            Assert.Equal("Недостаточно монет.", Feedback("Blacksmith"));
            Assert.Equal(40, Progress.Gold);
            Assert.False(Progress.CrossbowReloadUpgraded);
            Assert.False(shooter.ReloadUpgradeApplied);
        }

        // Job 10: the stepped prices and the maximum of each upgrade.
        [Theory]
        [InlineData("quiver", 0, 40, UpgradePurchaseResult.Success)]
        [InlineData("quiver", 1, 69, UpgradePurchaseResult.NotEnoughGold)]
        [InlineData("quiver", 2, 999, UpgradePurchaseResult.AlreadyMaxed)]
        [InlineData("duration", 1, 79, UpgradePurchaseResult.NotEnoughGold)]
        [InlineData("duration", 2, 999, UpgradePurchaseResult.AlreadyMaxed)]
        public void UpgradePricesStepUpToTheMaximum(string upgrade, int level, int gold, UpgradePurchaseResult expected)
        {
            BootHub(data =>
            {
                data.gold = gold;
                // Only the upgrade under test gets the starting level; the other stays at 0.
                data.upgrades = new UpgradeProgressData { quiverLevel = upgrade == "quiver" ? level : 0, stealthDurationLevel = upgrade == "duration" ? level : 0 };
            });
            UpgradeWindowController window = Find<UpgradeWindowController>();
            if (upgrade == "quiver")
            {
                window.UpgradeQuiver();
            }
            else
            {
                window.UpgradeStealthDuration();
            }

            int newLevel = upgrade == "quiver" ? Progress.QuiverUpgradeLevel : Progress.StealthDurationUpgradeLevel;
            Assert.Equal(expected == UpgradePurchaseResult.Success ? level + 1 : level, newLevel);
            // A success row has gold exactly equal to the price, so gold ends at 0; a refused row
            // keeps all its gold.
            Assert.Equal(expected == UpgradePurchaseResult.Success ? 0 : gold, Progress.Gold);
        }

        // Job 11: the quantity selector, arrows clamped by the quiver, the potion, and the inventory-full message.
        [Fact]
        public void SuppliesBuyArrowsAndPotionsUpToCapacity()
        {
            BootHub(data => { data.gold = 100; data.player.arrows = 20; data.player.healingPotions = 3; });
            PlayerCrossbowShooter shooter = Player.GetComponent<PlayerCrossbowShooter>();
            OpenBlacksmith();

            // Twelve clicks on plus stop at the selector's cap of 10.
            for (int i = 0; i < 12; i++)
            {
                Click("ArrowPlusButton");
            }

            Assert.Equal("10", Text("ArrowQuantityText").text);
            Click("ArrowMinusButton");
            Assert.Equal("9", Text("ArrowQuantityText").text);
            // The buy button shows what will be paid, not what was selected: the quiver has 24 −
            // 20 = 4 free slots, so the cost is min(9, 4) × 3 = 12.
            Assert.Equal("12", Node("BuyArrowsButton").GetComponentInChildren<TMP_Text>().text);

            // Only the 4 arrows that fit are bought, so 100 − 12 = 88.
            Assert.True(Click("BuyArrowsButton"));
            Assert.Equal(24, shooter.CurrentAmmo);
            Assert.Equal(88, Progress.Gold);
            Assert.Equal("Куплено стрел: 4. Потрачено: 12.", Feedback("Blacksmith"));
            // With the quiver full the button is disabled; a direct call gives the inventory-full
            // message.
            Assert.False(Node("BuyArrowsButton").GetComponent<Button>().interactable);
            Find<UpgradeWindowController>().BuyArrows();
            Assert.Equal("В инвентаре нет свободного места.", Feedback("Blacksmith"));

            // The potion costs 40 (88 → 48) and brings the count to the cap of 4.
            Assert.True(Click("BuyPotionButton"));
            Assert.Equal(4, Progress.HealingPotions);
            Assert.Equal(48, Progress.Gold);
            Run(0.1f);
            Find<UpgradeWindowController>().BuyHealingPotion();
            Assert.Equal("В инвентаре нет свободного места.", Feedback("Blacksmith"));
            Assert.Equal(48, Progress.Gold);
            // At the cap the potion button label reads Full and a further buy spends nothing.
            Assert.Equal("Full", Node("BuyPotionButton").GetComponentInChildren<TMP_Text>().text);
        }

        // Job 11: how many arrows a purchase buys: the least of the request, the free space and what is affordable.
        [Theory]
        [InlineData(20, 50, 8, 10, UpgradePurchaseResult.Success, 4)]
        [InlineData(0, 17, 3, 10, UpgradePurchaseResult.Success, 5)]
        [InlineData(0, 100, 3, 25, UpgradePurchaseResult.Success, 10)]
        [InlineData(0, 100, 3, 0, UpgradePurchaseResult.Success, 1)]
        [InlineData(24, 100, 3, 5, UpgradePurchaseResult.InventoryFull, 0)]
        [InlineData(10, 2, 3, 5, UpgradePurchaseResult.NotEnoughGold, 0)]
        public void ArrowPurchaseAmount(int arrows, int gold, int price, int request, UpgradePurchaseResult expected, int bought)
        {
            BootHub(data => { data.gold = gold; data.player.arrows = arrows; });

            // The purchase is the least of the request, the free space and what is affordable. For
            // example, 20 arrows, 50 gold and price 8: 4 free slots and 6 affordable give 4 arrows
            // for 32 gold. A request of 25 is cut to 10 and a request of 0 is raised to 1. A full
            // quiver of 24 gives InventoryFull, and 2 gold at price 3 gives NotEnoughGold.
            Assert.Equal(expected, Progress.TryBuyArrows(request, price, out int purchased, out int spent));
            Assert.Equal(bought, purchased);
            // The spent gold always equals arrows bought times price, and a refused purchase
            // spends 0.
            Assert.Equal(bought * price, spent);
            Assert.Equal(gold - spent, Progress.Gold);
            Assert.Equal(arrows + bought, Progress.GetPlayerSnapshot().Arrows);
        }

        // Job 12: the inventory HUD shows arrows, gold, deliveries, potions and the quest, and follows changes.
        [Fact]
        public void InventoryHudShowsProgressAndRefreshesOnChange()
        {
            BootHub(data =>
            {
                data.gold = 77;
                data.player.arrows = 19;
                data.player.healingPotions = 3;
                data.currentQuestIndex = 1;
                data.questPhase = QuestPhase.DeliverPotion;
                data.carriedQuestPotionId = "deliver_eliara";
            });

            Assert.Equal("19", Text("ArrowsText").text);
            Assert.Equal("77", Text("GoldText").text);
            Assert.Equal("Доставить зелье Элиаре", Text("QuestTitleText").text);
            Assert.Equal("3", Text("HealingPotionCount").text);
            // Three potions light the first three of four slots.
            Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(1, 4).Select(i => Node("HealingPotion" + i).activeSelf).ToArray());
            // At quest index 1 only the first quest's done mark shows.
            Assert.Equal(new[] { true, false, false, false }, Enumerable.Range(1, 4).Select(i => Node("QuestDone" + i).activeSelf).ToArray());
            Assert.Equal("Eliara Potion", Node("StoryPotionIcon").GetComponent<Image>().sprite.name);

            // Delivering quest 1 lights the second done mark and empties the story-potion icon at
            // once, without running frames.
            Assert.Equal(QuestDeliveryResult.Success, Progress.TryDeliverQuestPotion(1));
            Assert.True(Node("QuestDone2").activeSelf);
            Assert.Equal("Empty Potion Slot", Node("StoryPotionIcon").GetComponent<Image>().sprite.name);
            // Gold counts up, so the HUD shows 77 + 3 = 80 only after the 0.5 s run.
            Progress.AddGold(3);
            Run(0.5f);
            Assert.Equal("80", Text("GoldText").text);
            // Using a potion takes the count from 3 to 2 and hides the third slot straight away.
            Assert.True(Progress.TryUseHealingPotion());
            Assert.False(Node("HealingPotion3").activeSelf);
            // Setting ammo updates the arrows text without running any frames.
            Player.GetComponent<PlayerCrossbowShooter>().SetAmmo(5);
            Assert.Equal("5", Text("ArrowsText").text);
        }
    }
}
