using System;
using System.Collections.Generic;
using System.IO;
using Example;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Issue 12: the navigation markers, the 3D arrow and the snapshot minimap, as the scenes of the start hold them.
    /// The minimap is 220 px across and shows 45 m to its rim, so one metre is 110/45 px.
    /// </summary>
    public sealed class NavigationTests : TestWorld
    {
        private const float PixelsPerMetre = 110f / 45f;

        private static NavigationArrowController Arrow => Find<NavigationArrowController>();
        private static SnapshotMinimapController Minimap => Find<SnapshotMinimapController>();
        private static GameObject ArrowModel => (GameObject)SceneKit.Get(Arrow, "arrowVisualRoot");
        private static Image QuestPin => (Image)SceneKit.Get(Minimap, "questTargetIcon");
        private static Image PlayerIcon => (Image)SceneKit.Get(Minimap, "playerIcon");
        private static RawImage Map => (RawImage)SceneKit.Get(Minimap, "mapImage");
        private static NavigationTargetMarker PinnedTarget => (NavigationTargetMarker)SceneKit.Get(Minimap, "currentQuestTarget");

        private static void Press(string control) => CommandHost.Hold(control, 0f);

        /// <summary>A save as the game writes it, of a player past the intro and Tessa's tour unless edited.</summary>
        private void WriteSave(Action<ProgressSaveData> edit = null)
        {
            var data = new ProgressSaveData
            {
                introCompleted = true,
                tessaOpeningCompleted = true,
                hubTutorialCompleted = true,
                tessaTutorialStep = 4,
                lastSceneName = GameScenes.Hub
            };
            edit?.Invoke(data);
            File.WriteAllText(Path.Combine(DataFolder, "the_last_potion_progress.json"), JsonUtility.ToJson(data, true));
        }

        private void BootWith(string scene, Action<ProgressSaveData> edit = null)
        {
            WriteSave(edit);
            Boot(scene);
            Run(0.5f);
        }

        /// <summary>Where the pin of a world point sits on the minimap, unclamped.</summary>
        private static Vector2 MapOffset(Vector3 world)
        {
            Vector3 delta = world - Player.transform.position;
            return new Vector2(delta.x, delta.z) * PixelsPerMetre;
        }

        private static void AssertNear(Vector2 expected, Vector2 actual, float tolerance = 0.05f)
        {
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
        }

        /// <summary>The screen direction from the arrow's anchor to the target, as a world vector in the camera plane.</summary>
        private static Vector3 ScreenDirectionToTarget()
        {
            Camera camera = Camera.main;
            Vector3 viewport = camera.WorldToViewportPoint(Arrow.CurrentTarget.WorldPosition);
            Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.82f).normalized;
            return camera.transform.right * direction.x + camera.transform.up * direction.y;
        }

        // Job 1 (and 4): the goal is the marker that matches the quest phase, the quest index, the carried potion and the
        // tutorial flag; arrow and minimap pin agree on it.
        [Theory]
        [InlineData(GameScenes.Hub, true, QuestPhase.NotStarted, 0, "", "Alchemist")]
        [InlineData(GameScenes.Hub, true, QuestPhase.DeliverPotion, 0, "deliver_sir_edric", "Exit to Story")]
        [InlineData(GameScenes.Hub, true, QuestPhase.DeliverPotion, 0, "", null)]
        [InlineData(GameScenes.Hub, true, QuestPhase.ReturnToAlchemist, 1, "", "Alchemist")]
        [InlineData(GameScenes.Hub, true, QuestPhase.Completed, 3, "", null)]
        [InlineData(GameScenes.Hub, false, QuestPhase.NotStarted, 0, "", null)]
        [InlineData(GameScenes.Story, true, QuestPhase.DeliverPotion, 0, "deliver_sir_edric", "SirEdric Encounter")]
        [InlineData(GameScenes.Wilds, true, QuestPhase.DeliverPotion, 1, "deliver_eliara", "Exit to Hub")]
        public void TheGoalFollowsTheQuestState(string scene, bool tutorialDone, QuestPhase phase, int quest, string potion, string expected)
        {
            BootWith(scene, data =>
            {
                data.hubTutorialCompleted = tutorialDone;
                data.tessaTutorialStep = tutorialDone ? 4 : 0;
                data.questPhase = phase;
                data.currentQuestIndex = quest;
                data.carriedQuestPotionId = potion;
            });

            Assert.Equal(expected, Arrow.CurrentTarget != null ? Arrow.CurrentTarget.DebugName : null);
            Assert.Same(Arrow.CurrentTarget, PinnedTarget);
            Assert.Equal(expected != null, ArrowModel.activeSelf);
            Assert.Equal(expected != null, QuestPin.gameObject.activeSelf);
        }

        // Job 1: the alchemist's talk issues the quest, and the goal moves to the exit toward the delivery at once.
        [Fact]
        public void IssuingTheQuestMovesTheGoalToTheExit()
        {
            BootWith(GameScenes.Hub);
            Assert.Equal("Alchemist", Arrow.CurrentTarget.DebugName);
            Assert.Contains("Навигационная стрелка: новая цель — Alchemist.", Log);

            CommandHost.Hold("a", 1.4f);
            Press("e");
            for (int i = 0; i < 12 && DialogueRunner.IsAnyDialogueRunning; i++)
            {
                Run(0.3f);
                Press("e");
            }

            Assert.Equal(QuestPhase.DeliverPotion, ProgressManager.Instance.CurrentQuestPhase);
            Assert.Equal("Exit to Story", Arrow.CurrentTarget.DebugName);
            Assert.Contains("Навигационная стрелка: новая цель — Exit to Story.", Log);
        }

        // Job 2: the arrow rides on the camera at its viewport anchor, lies facing the camera with its tip toward the
        // goal on screen, and hides while the game is paused.
        [Fact]
        public void ArrowSitsInTheViewAndPointsAtTheGoal()
        {
            BootWith(GameScenes.Hub);
            Camera camera = Camera.main;

            Assert.True(ArrowModel.activeSelf);
            Assert.Same(camera.transform, Arrow.transform.parent);
            Vector3 anchor = camera.transform.InverseTransformPoint(camera.ViewportToWorldPoint(new Vector3(0.5f, 0.82f, 7f)));
            Assert.True((Arrow.transform.localPosition - anchor).magnitude <= 0.05f, "arrow off its anchor: " + Arrow.transform.localPosition);

            // The model's tip is its +Z, its face its +Y.
            Transform model = ArrowModel.transform;
            Assert.True(Vector3.Dot(model.rotation * Vector3.forward, ScreenDirectionToTarget()) > 0.99f);
            Assert.True(Vector3.Dot(model.rotation * Vector3.up, -camera.transform.forward) > 0.99f);

            CommandHost.Hold("s", 0.6f);
            Run(0.5f);
            Assert.True(Vector3.Dot(model.rotation * Vector3.forward, ScreenDirectionToTarget()) > 0.99f);

            Press("escape");
            Assert.True(PauseMenuController.IsPaused);
            Assert.False(ArrowModel.activeSelf);
            Assert.False(QuestPin.gameObject.activeSelf);
            Press("escape");
            Assert.True(ArrowModel.activeSelf);
            Assert.True(QuestPin.gameObject.activeSelf);
        }

        // Job 3: the snapshot is taken once, shown in the round mask, scrolled so the player is at the centre; the player
        // icon turns with the aim.
        [Fact]
        public void MinimapShowsTheSnapshotCentredOnThePlayer()
        {
            BootWith(GameScenes.Hub);
            Texture picture = Map.texture;
            Assert.IsType<Texture2D>(picture);
            Image mask = (Image)SceneKit.Get(Minimap, "circularMaskImage");
            Assert.NotNull(mask.sprite);
            Assert.False(mask.GetComponent<Mask>().showMaskGraphic);

            // The ground is 200 m square, padded by 12 m a side: 224 m of snapshot on a 90 m wide view.
            float size = 220f * 224f / 90f;
            AssertNear(new Vector2(size, size), Map.rectTransform.sizeDelta);

            CommandHost.Hold("d", 1f);
            CommandHost.Hold("w", 0.6f);
            Run(0.5f);
            Vector3 position = Player.transform.position;
            CommandHost.Aim(position.x + 5f, position.z);
            Run(0.1f);

            Assert.True(position.x > 4f && position.z > 2f);
            // The map slides the other way by the player's offset from the snapshot's centre (the ground's centre).
            AssertNear(MapOffset(Vector3.zero), Map.rectTransform.anchoredPosition, 0.1f);
            AssertNear(Vector2.zero, PlayerIcon.rectTransform.anchoredPosition);
            Assert.InRange(PlayerIcon.rectTransform.localEulerAngles.z, 269f, 271f);
            Assert.Same(picture, Map.texture);
            Assert.False(GameObject.Find("[Generated Minimap Snapshot Camera]").GetComponent<Camera>().enabled);
        }

        // Job 4: the pin sits at the goal's offset, clamped to the rim when the goal is out of range.
        [Fact]
        public void QuestPinIsPlacedAndClampedToTheRim()
        {
            BootWith(GameScenes.Hub);
            Vector3 alchemist = Arrow.CurrentTarget.WorldPosition;
            AssertNear(MapOffset(alchemist), QuestPin.rectTransform.anchoredPosition);

            CommandHost.Hold("d", 7f);
            Run(0.3f);
            Vector2 offset = MapOffset(alchemist);
            Assert.True(offset.magnitude > 100f);
            // Rim: 110 px radius less half the 20 px pin and 8 px padding.
            AssertNear(offset.normalized * 92f, QuestPin.rectTransform.anchoredPosition);
        }

        // Job 5: every world icon gets its picture from the database with its own tint and size, placed by its world
        // position; the icon of a foe that dies goes away with it.
        [Fact]
        public void WorldIconsFollowTheirObjects()
        {
            BootWith(GameScenes.Wilds);
            MinimapIconDatabase database = (MinimapIconDatabase)SceneKit.Get(Minimap, "iconDatabase");
            var tracked = (Dictionary<MinimapWorldIcon, Image>)SceneKit.Get(Minimap, "trackedIcons");
            Assert.Equal(MinimapWorldIcon.GetActiveIcons().Count, tracked.Count);
            Assert.True(tracked.Count >= 8);

            foreach (KeyValuePair<MinimapWorldIcon, Image> pair in tracked)
            {
                Assert.Same(database.GetIcon(MinimapIconType.Custom), pair.Value.sprite);
                Assert.Equal(pair.Key.OverrideTint, pair.Value.color);
                Vector2 size = pair.Key.UseOverrideSize ? pair.Key.OverrideSize : database.GetSize(MinimapIconType.Custom);
                AssertNear(size, pair.Value.rectTransform.sizeDelta);
                if (pair.Key.WorldPosition.magnitude < 30f)
                {
                    AssertNear(MapOffset(pair.Key.WorldPosition), pair.Value.rectTransform.anchoredPosition);
                }
            }

            // The slime dies and its body is cleared away after the death delay.
            SlimeAI slime = Find<SlimeAI>();
            MinimapWorldIcon slimeIcon = slime.GetComponent<MinimapWorldIcon>();
            Image slimeImage = tracked[slimeIcon];
            slime.GetComponent<HealthComponent>().TakeDamage(1000);
            Run(4f);
            Assert.True(slime == null);
            Assert.True(slimeImage == null);
            Assert.False(tracked.ContainsKey(slimeIcon));
            Assert.Equal(MinimapWorldIcon.GetActiveIcons().Count, tracked.Count);
        }
        // The arrow hides on arrival (4.5 m) and shows again only past 6 m, so it does not flicker at the edge.
        [Fact]
        public void ArrowHidesOnArrivalWithAMargin()
        {
            BootWith(GameScenes.Hub);
            CommandHost.Hold("a", 0.8f);
            Assert.InRange(Player.transform.position.x, -4.3f, -3.5f);
            Assert.False(ArrowModel.activeSelf);

            CommandHost.Hold("d", 0.2f);
            Assert.InRange(Player.transform.position.x, -3.4f, -2.5f);
            Assert.False(ArrowModel.activeSelf);

            CommandHost.Hold("d", 0.3f);
            Assert.True(Player.transform.position.x > -2f);
            Assert.True(ArrowModel.activeSelf);
            Assert.True(QuestPin.gameObject.activeSelf);
        }

        // While Tessa talks (her chat at the reading spot) arrow and pin are hidden; they come back when she is done.
        [Fact]
        public void ArrowAndPinHideWhileTessaTalks()
        {
            BootWith(GameScenes.Hub);
            TessaHubGuide tessa = Find<TessaHubGuide>();
            CommandHost.Hold("w", 1.2f);
            CommandHost.Hold("a", 2.4f);
            Assert.True(ArrowModel.activeSelf);

            Press("e");
            Run(0.2f);
            Assert.True(tessa.IsDialogueRunning);
            Assert.False(ArrowModel.activeSelf);
            Assert.False(QuestPin.gameObject.activeSelf);

            for (int i = 0; i < 12 && tessa.IsDialogueRunning; i++)
            {
                Press("e");
                Run(0.3f);
            }

            Assert.False(tessa.IsDialogueRunning);
            Assert.True(ArrowModel.activeSelf);
            Assert.True(QuestPin.gameObject.activeSelf);
        }

        /// <summary>A marker as a designer adds one, at the place and with the priority given.</summary>
        private static NavigationTargetMarker AddMarker(string name, Vector3 position, int priority, bool requireTutorial = true)
        {
            NavigationTargetMarker marker = SceneKit.Add<NavigationTargetMarker>(SceneKit.Node(name, null, position));
            SceneKit.Set(marker, "questPhases", NavigationQuestPhaseMask.NotStarted);
            SceneKit.Set(marker, "priority", priority);
            SceneKit.Set(marker, "requireHubTutorialCompleted", requireTutorial);
            return marker;
        }

        // A higher priority wins whatever the distance; among equal priorities the nearer marker wins (the alchemist,
        // priority 10, stands 8 m away).
        [Theory]
        [InlineData(30f, 30f, 11, "Other")]
        [InlineData(30f, 30f, 10, "Alchemist")]
        [InlineData(0f, -5f, 10, "Other")]
        [InlineData(0f, -5f, 9, "Alchemist")]
        public void PriorityBeatsDistanceAndDistanceBreaksTies(float x, float z, int priority, string expected)
        {
            BootWith(GameScenes.Hub);
            AddMarker("Other", new Vector3(x, 0f, z), priority);
            Run(0.3f);

            Assert.Equal(expected, Arrow.CurrentTarget.DebugName);
            Assert.Same(Arrow.CurrentTarget, PinnedTarget);
        }

        // The arrow's own tutorial gate holds even for a marker that does not wait for the tutorial; the minimap's too.
        [Fact]
        public void BeforeTheTutorialAnOpenMarkerIsChosenButNotShown()
        {
            BootWith(GameScenes.Hub, data => { data.hubTutorialCompleted = false; data.tessaTutorialStep = 0; });
            NavigationTargetMarker open = AddMarker("Open", new Vector3(0f, 0f, -8f), 0, false);
            Run(0.3f);

            Assert.Same(open, Arrow.CurrentTarget);
            Assert.False(ArrowModel.activeSelf);
            Assert.False(QuestPin.gameObject.activeSelf);
        }

        // In the other placement mode the arrow floats above the player and lies flat, its tip toward the goal.
        [Fact]
        public void AbovePlayerModeFloatsOverThePlayerAndPointsFlat()
        {
            BootWith(GameScenes.Hub);
            SceneKit.Set(Arrow, "placementMode", NavigationArrowPlacementMode.AbovePlayer);
            CommandHost.Hold("s", 0.6f);
            Run(1f);

            Vector3 above = Player.transform.position + new Vector3(0f, 2.4f, 0f);
            Assert.True((Arrow.transform.position - above).magnitude <= 0.06f, "arrow at " + Arrow.transform.position);
            Vector3 toGoal = Arrow.CurrentTarget.WorldPosition - Arrow.transform.position;
            toGoal.y = 0f;
            Transform model = ArrowModel.transform;
            Assert.True(Vector3.Dot(model.rotation * Vector3.forward, toGoal.normalized) > 0.99f);
            Assert.True(Vector3.Dot(model.rotation * Vector3.up, Vector3.up) > 0.99f);
        }

        /// <summary>A flat arrow outline (length along, width side, thickness thin) with its tip at +along.</summary>
        private static Mesh ArrowMesh(Vector3 along, Vector3 side, Vector3 thin)
        {
            Vector2[] outline =
            {
                new Vector2(-0.5f, -0.1f), new Vector2(-0.5f, 0.1f), new Vector2(0.1f, 0.1f), new Vector2(0.1f, 0.3f),
                new Vector2(0.5f, 0f), new Vector2(0.1f, -0.3f), new Vector2(0.1f, -0.1f)
            };
            var vertices = new List<Vector3>();
            foreach (Vector2 point in outline)
            {
                vertices.Add(along * point.x + side * point.y + thin * 0.03f);
                vertices.Add(along * point.x + side * point.y - thin * 0.03f);
            }

            return new Mesh { vertices = vertices.ToArray() };
        }

        // Whatever way a model was built, the bounds give its face and length and the narrow end its tip.
        [Theory]
        [InlineData(0f, 0f, -1f, 1f, 0f, 0f, 0f, 1f, 0f)]
        [InlineData(1f, 0f, 0f, 0f, 0f, 1f, 0f, 1f, 0f)]
        [InlineData(0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 1f)]
        public void ArrowModelAxesAreFoundFromTheMesh(float ax, float ay, float az, float sx, float sy, float sz, float tx, float ty, float tz)
        {
            BootWith(GameScenes.Hub);
            var tip = new Vector3(ax, ay, az);
            var face = new Vector3(tx, ty, tz);
            ArrowModel.GetComponent<MeshFilter>().sharedMesh = ArrowMesh(tip, new Vector3(sx, sy, sz), face);
            Arrow.enabled = false;
            Arrow.enabled = true;
            Run(0.2f);

            Transform model = ArrowModel.transform;
            Assert.True(Vector3.Dot(model.rotation * tip, ScreenDirectionToTarget()) > 0.99f);
            Assert.True(Mathf.Abs(Vector3.Dot(model.rotation * face, Camera.main.transform.forward)) > 0.99f);
        }

        // The player icon turns by the chosen source: walking east while aiming west.
        [Theory]
        [InlineData(MinimapPlayerRotationSource.AimDirection, 90f)]
        [InlineData(MinimapPlayerRotationSource.TransformForward, 90f)]
        [InlineData(MinimapPlayerRotationSource.MovementDirection, 270f)]
        [InlineData(MinimapPlayerRotationSource.None, 0f)]
        public void PlayerIconTurnsByItsSource(MinimapPlayerRotationSource source, float expected)
        {
            BootWith(GameScenes.Hub);
            SceneKit.Set(Minimap, "playerRotationSource", source);
            CommandHost.Aim(-10f, 0f);
            UnityEngine.InputSystem.InputHost.Press("d");
            Run(0.3f);
            float angle = PlayerIcon.rectTransform.localEulerAngles.z;
            UnityEngine.InputSystem.InputHost.Release("d");

            Assert.True(Mathf.Abs(Mathf.DeltaAngle(expected, angle)) < 3f, $"icon at {angle}");
        }

        // A map turned with the player keeps the player's spot at the circle centre and the pin on its point, and the
        // icon, turned by the player's heading on the map, points up: walking north-east, aiming east.
        [Fact]
        public void MapTurnedWithThePlayerStaysCentredAndHeadingUp()
        {
            BootWith(GameScenes.Hub);
            SceneKit.Set(Minimap, "rotateMapWithPlayer", true);
            SceneKit.Set(Minimap, "playerRotationSource", MinimapPlayerRotationSource.TransformForward);
            CommandHost.Hold("d", 1f);
            CommandHost.Hold("w", 0.6f);
            Run(0.5f);
            CommandHost.Aim(Player.transform.position.x + 5f, Player.transform.position.z);
            Run(0.5f);

            RectTransform map = Map.rectTransform;
            // The snapshot's centre is the ground's centre, the world origin.
            Vector2 OnMap(Vector3 world) => map.anchoredPosition + (Vector2)(map.localRotation * (new Vector2(world.x, world.z) * PixelsPerMetre));
            Assert.InRange(map.localEulerAngles.z, 89f, 91f);
            AssertNear(Vector2.zero, OnMap(Player.transform.position), 0.1f);
            AssertNear(OnMap(Arrow.CurrentTarget.WorldPosition), QuestPin.rectTransform.anchoredPosition, 0.1f);
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(0f, PlayerIcon.rectTransform.localEulerAngles.z)) < 1f);
        }

        // The snapshot waits for the first frame, so what the scene places after the minimap wakes is in its picture.
        [Fact]
        public void SnapshotWaitsForTheRestOfTheScene()
        {
            BootWith(GameScenes.Hub);
            SnapshotMinimapController later = SceneKit.Add<SnapshotMinimapController>(SceneKit.Node("Later Minimap"));
            SceneKit.Node("Far Rock", null, new Vector3(150f, 0f, 0f)).AddComponent<MeshRenderer>();
            Run(0.1f);

            Assert.True(((Bounds)SceneKit.Get(later, "worldBounds")).Contains(new Vector3(150f, 0f, 0f)));
        }

        // With its default setting the minimap switches the older 3D arrow off; the scenes keep both.
        [Fact]
        public void MinimapSwitchesTheArrowOffOnlyWhenSoSet()
        {
            BootWith(GameScenes.Hub);
            Assert.True(Arrow.enabled);

            SceneKit.Set(Minimap, "disableLegacyNavigationArrow", true);
            Minimap.enabled = false;
            Minimap.enabled = true;
            Run(0.1f);

            Assert.False(Arrow.enabled);
            Assert.False(ArrowModel.activeSelf);
        }
    }
}
