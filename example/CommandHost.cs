/*
 * Turns typed command lines into control presses, pointer moves, UI clicks, hovers, slider changes
 * and one-line reports, stepping the engine's frame loop after each action so its effect lands
 * before the next command is read. Execute splits a line into words, dispatches on the lowercased
 * first word and an exact word count, and says whether the run should go on. The action methods
 * drive InputHost or UI event handlers and then call EngineHost.Step; Show and StateLine only read
 * scene objects and format numbers with the invariant culture. The one piece of state kept between
 * calls is the last hovered object, so the next Hover can send it a pointer-exit.
 */
using System;
using System.Globalization;
using System.IO;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The typed commands of the start: each presses controls, moves the pointer or steps the frame loop.
    /// </summary>
    public sealed class CommandHost
    {
        private readonly TextWriter output;
        /// <summary>
        /// Object the last Hover entered; the next Hover sends it a pointer-exit first. Null before
        /// any Hover and after a Hover whose name found nothing.
        /// </summary>
        private GameObject hovered;

        public CommandHost(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>Runs one command line; false when the run should end.</summary>
        public bool Execute(string line)
        {
            // Spaces and tabs both separate words and empty entries are dropped, so "  hold  Jump
            // 0.5 " gives the three words hold, Jump, 0.5.
            string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # do nothing and keep the run
            // going.
            if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal))
            {
                return true;
            }

            // Each guard demands an exact word count, so "hold Jump" without seconds falls to
            // default and prints "unknown command"; "state" and "quit" ignore extra words.
            switch (words[0].ToLowerInvariant())
            {
                case "hold" when words.Length == 3:
                    Hold(words[1], Number(words[2]));
                    break;
                case "press" when words.Length == 2:
                    // Zero seconds means the control is down for exactly one stepped frame and
                    // released on the next.
                    Hold(words[1], 0f);
                    break;
                case "aim" when words.Length == 3:
                    Aim(Number(words[1]), Number(words[2]));
                    break;
                case "click" when words.Length == 2:
                    Click(words[1]);
                    break;
                case "hover" when words.Length == 2:
                    Hover(words[1]);
                    break;
                case "show" when words.Length >= 2:
                    // The rest of the line is rejoined with single spaces, so a name holding a
                    // space still matches, but tabs or doubled spaces inside it become one space.
                    output.WriteLine(Show(string.Join(" ", words, 1, words.Length - 1)));
                    break;
                case "slide" when words.Length == 3:
                    Slide(words[1], Number(words[2]));
                    break;
                case "wait" when words.Length == 2:
                    EngineHost.RunSeconds(Number(words[1]));
                    break;
                case "state":
                    output.WriteLine(StateLine());
                    break;
                case "quit":
                    return false;
                default:
                    output.WriteLine("unknown command: " + line.Trim());
                    break;
            }

            // Even a handled command ends the run when the game asked to quit during the frames it
            // stepped.
            return !EngineHost.QuitRequested;
        }

        /// <summary>Presses a control, keeps it down for the time (at least one frame) and lets it go.</summary>
        public static void Hold(string control, float seconds)
        {
            // The Step after Press makes the press visible for at least one frame; "hold Jump 0.5"
            // gives that frame, then 0.5 s of frames, then a release frame. Zero or negative
            // seconds skip the middle part.
            InputHost.Press(control);
            EngineHost.Step();
            if (seconds > 0f)
            {
                EngineHost.RunSeconds(seconds);
            }

            InputHost.Release(control);
            EngineHost.Step();
        }

        /// <summary>Puts the pointer on the world point (x, player height, z).</summary>
        public static void Aim(float x, float z)
        {
            Camera camera = Camera.main;
            // With no main camera the command does nothing, not even a frame step.
            if (camera == null)
            {
                return;
            }

            GameObject player = GameObject.FindGameObjectWithTag("Player");
            // Without an object tagged Player the point is aimed at height 0; the screen point's
            // depth is dropped.
            float height = player != null ? player.transform.position.y : 0f;
            Vector3 screen = camera.WorldToScreenPoint(new Vector3(x, height, z));
            InputHost.SetMousePosition(new Vector2(screen.x, screen.y));
            EngineHost.Step();
        }

        /// <summary>Clicks the active button of that name.</summary>
        public bool Click(string name)
        {
            // FindObjectsSortMode.None gives no set order, so when two active buttons share the
            // name either one may be clicked.
            foreach (Button button in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
            {
                if (button.name == name && button.isActiveAndEnabled)
                {
                    ExecuteEvents.Click(button.gameObject);
                    EngineHost.Step();
                    return true;
                }
            }

            output.WriteLine("no active button named " + name);
            return false;
        }

        /// <summary>Moves the pointer onto the active object of that name (and off the one it was on).</summary>
        public void Hover(string name)
        {
            // GameObject.Find only returns active objects, so an inactive one reports as not
            // found.
            GameObject target = GameObject.Find(name);
            // The previous object gets its exit even when the new name finds nothing, and hovered
            // then becomes null; hovering the same name twice sends exit then enter again.
            if (hovered != null)
            {
                ExecuteEvents.Execute(hovered, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
            }

            hovered = target;
            if (target != null)
            {
                ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
            }
            else
            {
                output.WriteLine("no active object named " + name);
            }

            EngineHost.Step();
        }

        /// <summary>
        /// One line on a named object ("Parent/Child" narrows it): whether it shows, how many active ones bear the
        /// name, where, its heading, whether its image is on, its opacity, a slider's value, its audio and its text.
        /// </summary>
        public static string Show(string name)
        {
            Transform found = null;
            int count = 0;
            // Inactive objects are included, in instance-ID order, and a node matches by its own
            // name or by "parent/name". The first active match is kept; with no active match the
            // last inactive one is reported, so the active flag in the line tells which case
            // applies.
            foreach (Transform node in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                string path = node.parent != null ? node.parent.name + "/" + node.name : node.name;
                if ((node.name == name || path == name) && (found == null || !found.gameObject.activeInHierarchy))
                {
                    found = node;
                }

                // count includes active matches only, so "count=0" with a found object means every
                // match is inactive.
                count += (node.name == name || path == name) && node.gameObject.activeInHierarchy ? 1 : 0;
            }

            if (found == null)
            {
                return "show " + name + " not found";
            }

            var label = found.GetComponent<TMPro.TMP_Text>();
            var image = found.GetComponent<Image>();
            var graphic = found.GetComponent<Graphic>();
            var renderer = found.GetComponent<Renderer>();
            var slider = found.GetComponent<Slider>();
            var source = found.GetComponent<AudioSource>();
            // Empty when there is no AudioSource; otherwise the most recent entry of PlayedClips,
            // else the assigned clip's name, else "-".
            string clip = source == null ? "" : source.PlayedClips.Count > 0 ? source.PlayedClips[source.PlayedClips.Count - 1] : source.clip != null ? source.clip.name : "-";
            return "show " + name + " active=" + found.gameObject.activeInHierarchy + " count=" + count + " pos=" + Format(found.position)
                + " yaw=" + Fixed(found.eulerAngles.y)
                + (image != null ? " image=" + image.enabled : "")
                + (graphic != null ? " alpha=" + Fixed(graphic.color.a) : "")
                + (renderer != null && renderer.material != null && renderer.material.HasProperty("_Color") ? " alpha=" + Fixed(renderer.material.GetColor("_Color").a) : "")
                + (slider != null ? " value=" + Fixed(slider.value) : "")
                + (source != null ? " clip=" + clip + " volume=" + Fixed(source.volume) + " playing=" + source.isPlaying : "")
                + (label != null ? " text='" + label.VisibleText + "'" : "");
        }

        public bool Slide(string name, float value)
        {
            foreach (Slider slider in UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None))
            {
                if (slider.name == name && slider.isActiveAndEnabled)
                {
                    slider.value = value;
                    EngineHost.Step();
                    return true;
                }
            }

            output.WriteLine("no active slider named " + name);
            return false;
        }

        /// <summary>One line: scene, player position, health, arrows, gold, quest phase.</summary>
        public static string StateLine()
        {
            // Each missing piece (player, crossbow shooter, ProgressManager) prints "-" in place
            // of its values rather than failing.
            string scene = SceneManager.GetActiveScene().name;
            var player = UnityEngine.Object.FindFirstObjectByType<PlayerHealth>();
            var shooter = UnityEngine.Object.FindFirstObjectByType<PlayerCrossbowShooter>();
            ProgressManager progress = ProgressManager.Instance;
            string position = player != null ? Format(player.transform.position) : "-";
            string health = player != null ? player.CurrentHealth + "/" + player.MaxHealth : "-";
            string arrows = shooter != null ? shooter.CurrentAmmo.ToString(CultureInfo.InvariantCulture) : "-";
            string gold = progress != null ? progress.Gold.ToString(CultureInfo.InvariantCulture) : "-";
            string quest = progress != null ? progress.CurrentQuestPhase.ToString() : "-";
            return "state scene=" + scene + " pos=" + position + " health=" + health + " arrows=" + arrows + " gold=" + gold + " quest=" + quest;
        }

        private static string Format(Vector3 value)
        {
            // Two decimals in invariant culture: (1.5, 0, -2) prints as "(1.50, 0.00, -2.00)".
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", value.x, value.y, value.z);
        }

        private static string Fixed(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// float.Parse throws FormatException on text such as "abc", and that exception leaves
        /// Execute uncaught.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
