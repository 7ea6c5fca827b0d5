// Stand-in for TextMeshPro's UI components (TMP_Text, TextMeshProUGUI, TMP_InputField,
// TMP_Dropdown, TMP_FontAsset): state only, nothing is drawn. Not TextMeshPro.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        /// <summary>
        /// Both overloads do nothing here because no mesh is built. In TextMeshPro they regenerate
        /// the text geometry at once.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        private string _text = "";
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value) return;
                _text = value;
                if (textComponent) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        private int _value;

        public int value
        {
            get => _value;
            set { if (Set(value)) onValueChanged.Invoke(_value); }
        }
        public void SetValueWithoutNotify(int input) => Set(input);
        private bool Set(int input)
        {
            input = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            bool changed = input != _value;
            _value = input;
            RefreshShownValue();
            return changed;
        }
        public void RefreshShownValue()
        {
            if (captionText && _value < options.Count) captionText.text = options[_value].text;
        }
        public void AddOptions(List<OptionData> newOptions) { options.AddRange(newOptions); RefreshShownValue(); }
        public void AddOptions(List<string> newOptions) { foreach (var o in newOptions) options.Add(new OptionData(o)); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); _value = 0; if (captionText) captionText.text = ""; }
    }
}
