/*
 * Puts the string for localizationKey into a legacy Text, a TextMeshProUGUI, or both on the same
 * object. It rewrites the text whenever LocalizationSystem raises OnLanguageChanged. Outside play
 * mode it shows the key in brackets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[ExecuteInEditMode]
public class LocalizedText : MonoBehaviour
{
    public string localizationKey;
    public Text legacyText;
    public TextMeshProUGUI textMeshPro;
    public bool autoUpdate = true;

    private bool _isUpdating = false;

    /// <summary>
    /// Missing references are filled from components on this GameObject. The subscription happens
    /// only in play mode, and only if the singleton already exists at Start.
    /// </summary>
    private void Start()
    {
        if (legacyText == null)
        {
            legacyText = GetComponent<Text>();
        }
        if (textMeshPro == null)
        {
            textMeshPro = GetComponent<TextMeshProUGUI>();
        }

        UpdateText();

        if (Application.isPlaying && LocalizationSystem.Instance != null)
        {
            LocalizationSystem.Instance.OnLanguageChanged += OnLanguageChanged;
        }
    }

    private void OnDestroy()
    {
        if (Application.isPlaying && LocalizationSystem.Instance != null)
        {
            LocalizationSystem.Instance.OnLanguageChanged -= OnLanguageChanged;
        }
    }

    private void OnLanguageChanged()
    {
        // _isUpdating skips an event that arrives while this component is still updating.
        if (autoUpdate && !_isUpdating)
        {
            _isUpdating = true;
            UpdateText();
            _isUpdating = false;
        }
    }

    /// <summary>
    /// An empty key leaves whatever text is already set.
    /// </summary>
    public void UpdateText()
    {
        if (string.IsNullOrEmpty(localizationKey))
        {
            return;
        }

        string localizedText = GetLocalizedText();

        if (legacyText != null)
        {
            legacyText.text = localizedText;
        }

        if (textMeshPro != null)
        {
            textMeshPro.text = localizedText;
        }
    }

    public string GetLocalizedText()
    {
        if (Application.isPlaying && LocalizationSystem.Instance != null)
        {
            return LocalizationSystem.Instance.GetLocalizedValue(localizationKey);
        }

        return $"[{localizationKey}]";
    }
}
