using System.Collections.Generic;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Navigation markers, the 3D arrow and the minimap. This rig runs last, so the quest targets, exits and
    /// stations the other rigs placed are already in the scene; the markers and world icons go on them.
    /// </summary>
    public static class NavigationRig
    {
        public const int TargetPriority = 10;
        public const int ExitPriority = 0;

        public static void Build(SceneContext context)
        {
            if (context.SceneName != GameScenes.Hub && context.SceneName != GameScenes.Wilds && context.SceneName != GameScenes.Story)
            {
                return;
            }

            MarkQuestTargets();
            MarkExits(context.SceneName);
            AddWorldIcons();
            Arrow();
            Minimap(context.Hud);
        }

        /// <summary>
        /// Quest indices whose delivery target stands in that scene, as the scenes hold them: Sir Edric's encounter,
        /// Eliara's and Rowan's delivery points and the final arena are all in Story; the Wilds hold none.
        /// </summary>
        private static int[] QuestsDeliveredIn(string sceneName)
        {
            return sceneName == GameScenes.Story ? new[] { 0, 1, 2, 3 } : new int[0];
        }

        private static void MarkQuestTargets()
        {
            // The alchemist hands out the quest and takes the report back.
            foreach (AlchemistQuestGiver alchemist in All<AlchemistQuestGiver>())
            {
                Marker(alchemist.gameObject, "Alchemist", NavigationQuestPhaseMask.NotStarted | NavigationQuestPhaseMask.ReturnToAlchemist,
                    NavigationPotionRequirement.Any, TargetPriority, null);
            }

            // Whoever the carried potion is for: an encounter NPC, the final arena, or a plain delivery point.
            foreach (ConsequenceEncounterController encounter in All<ConsequenceEncounterController>())
            {
                DeliveryMarker(encounter.gameObject, encounter.QuestIndex);
            }

            foreach (FinalShadowEncounterController encounter in All<FinalShadowEncounterController>())
            {
                DeliveryMarker(encounter.gameObject, encounter.QuestIndex);
            }

            foreach (QuestDeliveryPoint point in All<QuestDeliveryPoint>())
            {
                DeliveryMarker(point.gameObject, point.QuestIndex);
            }
        }

        private static void DeliveryMarker(GameObject target, int questIndex)
        {
            Marker(target, target.name, NavigationQuestPhaseMask.DeliverPotion, NavigationPotionRequirement.MustHaveStoryPotion,
                TargetPriority, new List<int> { questIndex });
        }

        /// <summary>
        /// Exits lead on when the goal is in another scene: out of the Hub to the scene that holds the current
        /// delivery; back to the Hub for the alchemist, and for every delivery when this scene holds none.
        /// </summary>
        private static void MarkExits(string sceneName)
        {
            foreach (SceneTransitionTrigger exit in All<SceneTransitionTrigger>())
            {
                string target = (string)SceneKit.Get(exit, "targetSceneName");
                if (target == GameScenes.Hub)
                {
                    NavigationQuestPhaseMask phases = NavigationQuestPhaseMask.NotStarted | NavigationQuestPhaseMask.ReturnToAlchemist;
                    if (QuestsDeliveredIn(sceneName).Length == 0)
                    {
                        phases |= NavigationQuestPhaseMask.DeliverPotion;
                    }

                    Marker(exit.gameObject, "Exit to " + target, phases, NavigationPotionRequirement.Any, ExitPriority, null);
                }
                else if (QuestsDeliveredIn(target).Length > 0)
                {
                    Marker(exit.gameObject, "Exit to " + target, NavigationQuestPhaseMask.DeliverPotion,
                        NavigationPotionRequirement.MustHaveStoryPotion, ExitPriority, new List<int>(QuestsDeliveredIn(target)));
                }
            }
        }

        private static void Marker(GameObject target, string debugName, NavigationQuestPhaseMask phases,
            NavigationPotionRequirement potion, int priority, List<int> questIndices)
        {
            NavigationTargetMarker marker = SceneKit.Add<NavigationTargetMarker>(target);
            SceneKit.Set(marker, "questPhases", phases);
            SceneKit.Set(marker, "potionRequirement", potion);
            SceneKit.Set(marker, "questIndices", questIndices ?? new List<int>());
            SceneKit.Set(marker, "priority", priority);
            SceneKit.Set(marker, "debugName", debugName);
            SceneKit.Set(marker, "requireHubTutorialCompleted", true);
        }

        /// <summary>Stations, exits, people and foes show on the minimap.</summary>
        private static void AddWorldIcons()
        {
            foreach (AlchemistQuestGiver alchemist in All<AlchemistQuestGiver>())
            {
                WorldIcon(alchemist.gameObject, new Color(0.55f, 0.9f, 0.45f));
            }

            foreach (UpgradeStationInteractor station in All<UpgradeStationInteractor>())
            {
                WorldIcon(station.gameObject, new Color(0.95f, 0.75f, 0.3f));
            }

            foreach (SavePoint savePoint in All<SavePoint>())
            {
                WorldIcon(savePoint.gameObject, new Color(0.4f, 0.7f, 1f));
            }

            foreach (SceneTransitionTrigger exit in All<SceneTransitionTrigger>())
            {
                WorldIcon(exit.gameObject, new Color(0.85f, 0.85f, 0.85f));
            }

            foreach (TessaHubGuide tessa in All<TessaHubGuide>())
            {
                WorldIcon(tessa.gameObject, new Color(0.8f, 0.55f, 0.95f));
            }

            foreach (EnemyAIBase enemy in All<EnemyAIBase>())
            {
                bool ally = enemy is AlliedNpcAI;
                MinimapWorldIcon icon = WorldIcon(enemy.gameObject, ally ? new Color(0.3f, 0.85f, 0.6f) : new Color(0.9f, 0.25f, 0.2f));
                SceneKit.Set(icon, "useOverrideSize", true);
                SceneKit.Set(icon, "overrideSize", new Vector2(12f, 12f));
                SceneKit.Set(icon, "clampToEdge", false);
            }
        }

        private static MinimapWorldIcon WorldIcon(GameObject target, Color tint)
        {
            MinimapWorldIcon icon = SceneKit.Add<MinimapWorldIcon>(target);
            SceneKit.Set(icon, "type", MinimapIconType.Custom);
            SceneKit.Set(icon, "useOverrideTint", true);
            SceneKit.Set(icon, "overrideTint", tint);
            return icon;
        }

        /// <summary>The 3D arrow: it rides on the gameplay camera and its flat model points at the goal.</summary>
        private static void Arrow()
        {
            GameObject root = SceneKit.Node("Navigation Arrow");
            NavigationArrowController arrow = SceneKit.Add<NavigationArrowController>(root);

            GameObject model = SceneKit.Node("Arrow Model", root.transform);
            model.AddComponent<MeshFilter>().sharedMesh = ArrowMesh();
            model.AddComponent<MeshRenderer>();

            SceneKit.Set(arrow, "arrowVisualRoot", model);
            SceneKit.Set(arrow, "arrowVisualTransform", model.transform);
            SceneKit.Set(arrow, "placementMode", NavigationArrowPlacementMode.CameraViewport);
            SceneKit.Set(arrow, "orientationMode", NavigationArrowOrientationMode.AutoFromMeshBounds);
            SceneKit.Set(arrow, "logTargetChanges", true);
        }

        /// <summary>
        /// A flat arrow lying on its XZ plane, thin along Y, its tip at +Z: the bounds give the face (Y) and the
        /// length (Z), the narrow end gives the tip.
        /// </summary>
        public static Mesh ArrowMesh()
        {
            var outline = new[]
            {
                new Vector2(-0.1f, -0.5f), new Vector2(0.1f, -0.5f), new Vector2(0.1f, 0.1f), new Vector2(0.3f, 0.1f),
                new Vector2(0f, 0.5f), new Vector2(-0.3f, 0.1f), new Vector2(-0.1f, 0.1f)
            };
            var vertices = new Vector3[outline.Length * 2];
            for (int i = 0; i < outline.Length; i++)
            {
                vertices[i] = new Vector3(outline[i].x, 0.03f, outline[i].y);
                vertices[i + outline.Length] = new Vector3(outline[i].x, -0.03f, outline[i].y);
            }

            return new Mesh { name = "NavigationArrow", vertices = vertices };
        }

        /// <summary>The round minimap in the HUD's top-right corner.</summary>
        private static void Minimap(Canvas hud)
        {
            RectTransform frame = SceneKit.Image(hud.transform, "Minimap").rectTransform;
            frame.anchorMin = new Vector2(1f, 1f);
            frame.anchorMax = new Vector2(1f, 1f);
            frame.pivot = new Vector2(1f, 1f);
            frame.sizeDelta = new Vector2(220f, 220f);
            frame.anchoredPosition = new Vector2(-24f, -24f);
            Image mask = frame.GetComponent<Image>();

            var mapNode = new GameObject("Map", typeof(RectTransform));
            mapNode.transform.SetParent(frame, false);
            RawImage map = mapNode.AddComponent<RawImage>();

            var markersNode = new GameObject("Markers", typeof(RectTransform));
            markersNode.transform.SetParent(frame, false);
            var markers = (RectTransform)markersNode.transform;
            markers.anchorMin = Vector2.zero;
            markers.anchorMax = Vector2.one;
            markers.sizeDelta = Vector2.zero;

            Image trackedTemplate = SceneKit.Image(markers, "World Icon");
            Image questIcon = SceneKit.Image(markers, "Quest Target Icon");
            Image playerIcon = SceneKit.Image(markers, "Player Icon");

            var database = ScriptableObject.CreateInstance<MinimapIconDatabase>();
            database.name = "MinimapIconDatabase";
            SceneKit.Set(database, "entries", new List<MinimapIconDatabase.Entry>
            {
                new MinimapIconDatabase.Entry { Type = MinimapIconType.Player, Icon = SceneKit.BlankSprite("Player Arrow"), Tint = Color.white, Size = new Vector2(22f, 22f) },
                new MinimapIconDatabase.Entry { Type = MinimapIconType.QuestTarget, Icon = SceneKit.BlankSprite("Quest Pin"), Tint = new Color(1f, 0.85f, 0.2f), Size = new Vector2(20f, 20f) },
                new MinimapIconDatabase.Entry { Type = MinimapIconType.Custom, Icon = SceneKit.BlankSprite("Dot"), Tint = Color.white, Size = new Vector2(14f, 14f) }
            });

            SnapshotMinimapController minimap = SceneKit.Add<SnapshotMinimapController>(frame.gameObject);
            SceneKit.Set(minimap, "circularMaskImage", mask);
            SceneKit.Set(minimap, "mapImage", map);
            SceneKit.Set(minimap, "markerRoot", markers);
            SceneKit.Set(minimap, "playerIcon", playerIcon);
            SceneKit.Set(minimap, "questTargetIcon", questIcon);
            SceneKit.Set(minimap, "trackedIconPrefab", trackedTemplate);
            SceneKit.Set(minimap, "iconDatabase", database);
            SceneKit.Set(minimap, "textureSize", 128);
            SceneKit.Set(minimap, "visibleWorldRadius", 45f);
            SceneKit.Set(minimap, "playerRotationSource", MinimapPlayerRotationSource.AimDirection);
            // The 3D arrow stays on beside the minimap in these scenes.
            SceneKit.Set(minimap, "disableLegacyNavigationArrow", false);
        }

        private static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
    }
}
