using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>Dialogue, interaction prompts and the pause menu.</summary>
    public static class DialogueRig
    {
        /// <summary>The prompt's name and text as the interactables look for it (LootPickup, the "[E]" scorers).</summary>
        public const string PromptName = "Interactive text";
        public const string PromptText = "Нажмите [E]";

        public static void Build(SceneContext context)
        {
            switch (context.SceneName)
            {
                case GameScenes.Hub:
                case GameScenes.Wilds:
                case GameScenes.Story:
                    DialogueBox(context);
                    InteractionPrompt(context);
                    PauseMenu();
                    break;
            }
        }

        /// <summary>The dialogue canvas with its box, and the runner wired to the player's input and story lock.</summary>
        private static void DialogueBox(SceneContext context)
        {
            Canvas canvas = SceneKit.Canvas("Dialogue Canvas", 200);
            RectTransform panel = SceneKit.Panel(canvas.transform, "Dialogue Panel", false);
            panel.anchorMin = new Vector2(0.5f, 0f);
            panel.anchorMax = new Vector2(0.5f, 0f);
            panel.pivot = new Vector2(0.5f, 0f);
            panel.sizeDelta = new Vector2(960f, 220f);
            panel.anchoredPosition = new Vector2(0f, 32f);
            UnityEngine.UI.Image portrait = SceneKit.Image(panel, "Portrait");
            portrait.gameObject.SetActive(false);
            TextMeshProUGUI speaker = SceneKit.Text(panel, "Speaker Name");
            speaker.fontSize = 28f;
            TextMeshProUGUI line = SceneKit.Text(panel, "Dialogue Text");
            line.fontSize = 24f;

            DialogueUI dialogueUI = SceneKit.Add<DialogueUI>(canvas.gameObject);
            SceneKit.Set(dialogueUI, "panel", panel.gameObject);
            SceneKit.Set(dialogueUI, "speakerText", speaker);
            SceneKit.Set(dialogueUI, "lineText", line);
            SceneKit.Set(dialogueUI, "portraitImage", portrait);

            GameObject runnerNode = SceneKit.Node("Dialogue Runner");
            DialogueRunner runner = SceneKit.Add<DialogueRunner>(runnerNode);
            SceneKit.Set(runner, "inputReader", context.Player.GetComponent<PlayerInputReader>());
            SceneKit.Set(runner, "playerStoryLock", context.Player.GetComponent<PlayerStoryLock>());
            SceneKit.Set(runner, "dialogueUI", dialogueUI);
        }

        /// <summary>
        /// The one HUD prompt every interactable hands to InteractionPromptArbiter: hidden until an owner shows it.
        /// It sits in the HUD where LootPickup looks (under PlayerHUDUI).
        /// </summary>
        private static void InteractionPrompt(SceneContext context)
        {
            TextMeshProUGUI prompt = SceneKit.Text(context.Hud.transform, PromptName, PromptText);
            prompt.alignment = TextAlignmentOptions.Center;
            prompt.fontSize = 26f;
            RectTransform rect = prompt.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(700f, 48f);
            rect.anchoredPosition = new Vector2(0f, 280f);
            prompt.raycastTarget = false;
            prompt.gameObject.SetActive(false);
        }

        /// <summary>
        /// The scene's interaction prompt, for the rigs after this one to assign to the interactables that do not
        /// look for it themselves (SavePoint, AlchemistQuestGiver, ConsequenceEncounterController).
        /// </summary>
        public static TMP_Text Prompt(SceneContext context)
        {
            return context.Hud.transform.Find(PromptName).GetComponent<TMP_Text>();
        }

        /// <summary>A dialogue asset as the designer writes it: an id, a speaker and its lines.</summary>
        public static DialogueData Dialogue(string id, string speaker, params string[] lines)
        {
            DialogueData dialogue = DialogueData.CreateRuntime(id, speaker, true, true, lines);
            dialogue.name = id;
            return dialogue;
        }

        /// <summary>The pause canvas: the controller and its panel (title, hint, settings button), hidden until Escape.</summary>
        private static void PauseMenu()
        {
            Canvas canvas = SceneKit.Canvas("Pause Menu Canvas", 300);
            RectTransform panel = SceneKit.Panel(canvas.transform, "Pause Panel", false);
            SceneKit.Stretch(panel);
            panel.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0.7f);
            TextMeshProUGUI title = SceneKit.Text(panel, "Pause Title", "Пауза");
            title.alignment = TextAlignmentOptions.Center;
            title.fontSize = 48f;
            TextMeshProUGUI hint = SceneKit.Text(panel, "Pause Hint", "Esc — продолжить");
            hint.alignment = TextAlignmentOptions.Center;
            hint.fontSize = 22f;
            // The settings screen's rig wires this button to open its screen over the panel.
            SceneKit.Button(panel, AudioRig.PauseSettingsButtonName, "Настройки");

            PauseMenuController pause = SceneKit.Add<PauseMenuController>(canvas.gameObject);
            SceneKit.Set(pause, "pausePanel", panel.gameObject);
        }
    }
}
