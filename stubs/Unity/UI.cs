// Stand-in for Unity's UI (UnityEngine.Events, UnityEngine.UI) and TextMeshPro (TMPro), with only the
// members the project calls. A toggle in a group turns the others off, as Unity's does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Listeners stand for the ones Unity's inspector sets, so Instantiate copies them.
    /// </summary>
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ToList().ForEach(listener => ((UnityAction)listener)());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) => listeners.ToList().ForEach(listener => ((UnityAction<T0>)listener)(arg0));
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Text : MonoBehaviour
    {
        public string text;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleGroup m_Group;

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                m_Group?.UnregisterToggle(this);
                m_Group = value;
                m_Group?.RegisterToggle(this);
                if (m_IsOn) m_Group?.notifyToggleOn(this);
            }
        }

        public bool isOn
        {
            get => m_IsOn;
            set => apply(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => apply(value, false);

        /// <summary>
        /// In a group that does not allow switching off, the last toggle on stays on.
        /// </summary>
        private void apply(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // Group rules apply here even when the toggle or its group is inactive; Unity's Toggle
            // applies them only while both are active.
            if (m_Group != null && (m_IsOn || (!m_Group.allowSwitchOff && m_Group.GetFirstActiveToggle() == null)))
            {
                m_IsOn = true;
                m_Group.notifyToggleOn(this, sendCallback);
            }

            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
    }

    public class ToggleGroup : MonoBehaviour
    {
        private readonly List<Toggle> toggles = new List<Toggle>();

        public bool allowSwitchOff;

        public void RegisterToggle(Toggle toggle)
        {
            if (!toggles.Contains(toggle)) toggles.Add(toggle);
        }

        public void UnregisterToggle(Toggle toggle) => toggles.Remove(toggle);

        public Toggle GetFirstActiveToggle() => toggles.FirstOrDefault(toggle => toggle.isOn);

        /// <summary>
        /// A toggle that is not in the group is not checked here; Unity's
        /// ToggleGroup.NotifyToggleOn throws an ArgumentException for it.
        /// </summary>
        internal void notifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var other in toggles.Where(other => other != toggle).ToList())
            {
                if (sendCallback) other.isOn = false;
                else other.SetIsOnWithoutNotify(false);
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public class SubmitEvent : UnityEvent<string>
        {
        }

        /// <summary>
        /// text is a plain field, so setting it sends nothing; TMP_InputField.text sends
        /// onValueChanged, an event this stub lacks.
        /// </summary>
        public string text;
        public SubmitEvent onEndEdit = new SubmitEvent();

        public void SetTextWithoutNotify(string input) => text = input;
    }
}
