// Stand-in for the Unity engine (not Unity's code): UI input and screen listing for the start program and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class StandIn
    {
        private static GameObject pressed;

        // A tap: pointer down and up on the object; true when any handler ran.
        public static bool Click(string name)
        {
            bool down = Press(name);
            return Release(name) || down;
        }

        // Pointer down: the nearest object (self or parent) that takes pointer input gets it and is remembered.
        public static bool Press(string name)
        {
            GameObject target = PointerTarget(name);
            pressed = target;
            return target != null && Fire(target, EventTriggerType.PointerDown);
        }

        // Pointer up on the pressed object; released over the same object it is a click (Button, Toggle, PointerClick).
        public static bool Release(string name)
        {
            GameObject target = PointerTarget(name);
            GameObject down = pressed != null ? pressed : target;
            pressed = null;
            bool any = down != null && Fire(down, EventTriggerType.PointerUp);
            if (target == null || target != down)
            {
                return any;
            }
            Button button = target.GetComponent<Button>();
            if (button != null && button.IsInteractable())
            {
                any = true;
                Run(() => button.onClick.Invoke());
            }
            UI.Toggle toggle = target.GetComponent<UI.Toggle>();
            if (toggle != null && toggle.IsInteractable())
            {
                any = true;
                Run(() => toggle.isOn = !toggle.isOn);
            }
            return Fire(target, EventTriggerType.PointerClick) || any;
        }

        // Moves the pointer; the pressed object gets its Drag entries with the new position.
        public static bool Drag(float x, float y)
        {
            MousePosition = new Vector3(x, y, 0f);
            return pressed != null && Fire(pressed, EventTriggerType.Drag);
        }

        // Types into an InputField: the text (onValueChanged), then the end of editing (onEndEdit).
        public static bool Type(string name, string text)
        {
            InputField field = Find<InputField>(name);
            if (!field.IsInteractable())
            {
                return false;
            }
            Run(() => field.text = text);
            Run(() => field.onEndEdit.Invoke(field.text));
            return true;
        }

        public static bool Toggle(string name, bool on)
        {
            UI.Toggle toggle = Find<UI.Toggle>(name);
            if (!toggle.IsInteractable())
            {
                return false;
            }
            Run(() => toggle.isOn = on);
            return true;
        }

        public static bool Slide(string name, float value)
        {
            Slider slider = Find<Slider>(name);
            if (!slider.IsInteractable())
            {
                return false;
            }
            Run(() => slider.value = value);
            return true;
        }

        // One line per visible UI object, in scene order: name | text "..." | fill 0.50 | interactable true.
        public static string Screen()
        {
            List<GameObject> order = new List<GameObject>();
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if ((b is Graphic || b is Selectable) && !order.Contains(b.gameObject))
                {
                    order.Add(b.gameObject);
                }
            }
            StringBuilder screen = new StringBuilder();
            foreach (GameObject go in order)
            {
                if (!go.activeInHierarchy || Hidden(go.transform))
                {
                    continue;
                }
                StringBuilder line = new StringBuilder();
                Text text = Shown<Text>(go);
                if (text != null)
                {
                    line.Append(" | text \"").Append(Plain(text.text)).Append('"');
                }
                Image image = Shown<Image>(go);
                if (image != null && image.type == Image.Type.Filled)
                {
                    line.Append(" | fill ").Append(image.fillAmount.ToString("0.00", CultureInfo.InvariantCulture));
                }
                if (image != null && image.sprite != null)
                {
                    line.Append(" | sprite ").Append(image.sprite.name);
                }
                UI.Toggle toggle = Shown<UI.Toggle>(go);
                if (toggle != null)
                {
                    line.Append(" | on ").Append(toggle.isOn ? "true" : "false");
                }
                Slider slider = Shown<Slider>(go);
                if (slider != null)
                {
                    line.Append(" | value ").Append(slider.value.ToString("0.00", CultureInfo.InvariantCulture));
                }
                InputField field = Shown<InputField>(go);
                if (field != null)
                {
                    line.Append(" | input \"").Append(Plain(field.text)).Append('"');
                }
                Selectable control = Shown<Selectable>(go);
                if (control != null)
                {
                    line.Append(" | interactable ").Append(control.IsInteractable() ? "true" : "false");
                }
                if (line.Length > 0)
                {
                    screen.Append(go.name).Append(line).Append('\n');
                }
            }
            return screen.ToString();
        }

        private static T Shown<T>(GameObject go) where T : MonoBehaviour
        {
            T c = go.GetComponent<T>();
            return c != null && c.enabled ? c : null;
        }

        // Fully transparent through a CanvasGroup: nothing of it can be seen.
        private static bool Hidden(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && group.alpha <= 0f)
                {
                    return true;
                }
            }
            return false;
        }

        private static string Plain(string s)
        {
            s = Regex.Replace(s ?? "", "</?(b|i|color|size|material|quad)(=[^>]*)?>", "");
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
        }

        private static GameObject FindActive(string name)
        {
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
            {
                if (t.name == name && t.gameObject.activeInHierarchy)
                {
                    return t.gameObject;
                }
            }
            throw new ArgumentException("No active GameObject named '" + name + "'");
        }

        private static T Find<T>(string name) where T : Component
        {
            T c = FindActive(name).GetComponent<T>();
            if (c == null)
            {
                throw new ArgumentException("GameObject '" + name + "' has no " + typeof(T).Name);
            }
            return c;
        }

        // The object itself or its nearest parent with a pointer handler, unless a CanvasGroup above stops pointer hits.
        private static GameObject PointerTarget(string name)
        {
            GameObject target = null;
            for (Transform t = FindActive(name).transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts)
                {
                    return null;
                }
                if (target == null && (t.GetComponent<EventTrigger>() != null || t.GetComponent<Selectable>() != null))
                {
                    target = t.gameObject;
                }
            }
            return target;
        }

        private static Vector2 Pointer()
        {
            Vector3 p = MousePosition;
            return new Vector2(p.x, p.y);
        }

        private static bool Fire(GameObject go, EventTriggerType id)
        {
            EventTrigger trigger = go.GetComponent<EventTrigger>();
            if (trigger == null || !trigger.enabled || !go.activeInHierarchy)
            {
                return false;
            }
            bool any = false;
            foreach (EventTrigger.Entry entry in trigger.triggers.ToArray())
            {
                if (entry != null && entry.eventID == id && entry.callback != null)
                {
                    any = true;
                    // Each entry gets a new event with only the pointer position set, while Unity
                    // hands one shared PointerEventData to all entries, with the button, press
                    // position and delta filled in too.
                    Run(() => entry.callback.Invoke(new PointerEventData { position = Pointer() }));
                }
            }
            return any;
        }

        // Like the event system: an exception in a handler is logged and input goes on.
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }
    }
}
