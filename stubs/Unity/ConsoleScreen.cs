// Stand-in for Unity's renderer and input: prints what is on screen after each command, with a
// number for each button, toggle and input, and takes typed lines: click N, type N TEXT, show, quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ConsoleScreen
    {
        private static readonly List<Selectable> numbered = new List<Selectable>();
        private static Dictionary<MonoBehaviour, string> shownTexts = new Dictionary<MonoBehaviour, string>();

        public static void Run(TextReader input, TextWriter output)
        {
            settle(output);
            for (string line; (line = input.ReadLine()) != null;)
            {
                var words = line.Trim().Split(' ', 3);
                var target = words.Length > 1 && int.TryParse(words[1], out int number) && number >= 1 && number <= numbered.Count
                    ? numbered[number - 1]
                    : null;
                if (words[0] == "quit") return;
                if (words[0] == "click" && target != null) Press(target);
                else if (words[0] == "type" && target is TMP_InputField field) Type(field, words.Length > 2 ? words[2] : "");
                else if (words[0] != "show")
                {
                    output.WriteLine("Commands: click N, type N TEXT, show, quit");
                    continue;
                }

                settle(output);
            }
        }

        /// <summary>
        /// A click reaches a button or toggle only while it is shown and interactable.
        /// </summary>
        public static void Press(Selectable target)
        {
            if (!target.interactable || !target.gameObject.activeInHierarchy) return;
            try
            {
                if (target is Button button) button.onClick.Invoke();
                if (target is Toggle toggle) toggle.isOn = !toggle.isOn;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Types the text into the input and ends the edit.
        /// </summary>
        public static void Type(TMP_InputField field, string text)
        {
            if (!field.interactable || !field.gameObject.activeInHierarchy) return;
            field.text = text;
            try
            {
                field.onEndEdit.Invoke(text);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Runs frames until the work started has finished, for a minute at most, printing each
        /// text that changes on the way, then prints the screen.
        /// </summary>
        private static void settle(TextWriter output)
        {
            Player.RunUntilIdle(() =>
            {
                var texts = currentTexts();
                foreach (var (component, text) in texts.Where(pair => shownTexts.TryGetValue(pair.Key, out var shown) && shown != pair.Value))
                {
                    output.WriteLine($"  ~ {component.gameObject.name}: \"{text}\"");
                }

                shownTexts = texts;
            });
            Print(output);
        }

        public static void Print(TextWriter output)
        {
            numbered.Clear();
            output.WriteLine("----");
            foreach (var root in Player.roots.ToList()) print(root, 0, output);
            foreach (var (position, text) in GUI.drawn)
            {
                output.WriteLine($"GUI label \"{text}\" at x {position.x}..{position.x + position.width}, y {position.y}..{position.y + position.height}");
            }

            shownTexts = currentTexts();
        }

        private static void print(GameObject gameObject, int depth, TextWriter output)
        {
            if (!gameObject.activeSelf) return;
            var line = new StringBuilder(new string(' ', depth * 2));
            var selectable = gameObject.GetComponent<Selectable>();
            if (selectable != null)
            {
                numbered.Add(selectable);
                line.Append($"[{numbered.Count}] ");
            }

            line.Append(gameObject.name);
            foreach (var component in gameObject.components)
            {
                if (component is TMP_Text tmpText) line.Append($" \"{tmpText.text}\"");
                if (component is Text uiText) line.Append($" \"{uiText.text}\"");
                if (component is TMP_InputField input) line.Append($" <{input.text}>");
                if (component is Toggle toggle) line.Append(toggle.isOn ? " [x]" : " [ ]");
            }

            if (selectable != null && !selectable.interactable) line.Append(" (disabled)");
            output.WriteLine(line);
            foreach (Transform child in gameObject.transform) print(child.gameObject, depth + 1, output);
        }

        private static Dictionary<MonoBehaviour, string> currentTexts()
        {
            return Player.roots.ToList().SelectMany(root => root.GetComponentsInChildren<MonoBehaviour>())
                .Where(component => component is TMP_Text || component is Text)
                .ToDictionary(component => component, component => component is TMP_Text tmpText ? tmpText.text : ((Text)component).text);
        }
    }
}
