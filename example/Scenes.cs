/*
 * Builds each scene's objects in code and registers one builder per scene name with Player. Roots
 * are created inactive, and each game script's empty serializable object fields get generated
 * children or assets. A second wiring pass then covers scripts added later, and all roots are
 * activated together, so scripts start with their fields filled.
 */
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// What the scene files would hold: the scenes' objects, built in code. Each null public or
/// [SerializeField] GameObject/Component field of a script gets a child named after the field.
/// </summary>
public static class Scenes
{
    public static void Register()
    {
        // GameStart's hidCommandSender is linked to the real sender before activation; Wire skips
        // fields that already hold an object, so the later pass keeps this link.
        Player.RegisterScene("Start", () =>
        {
            var start = Root("GameStart", typeof(GameStart));
            var sender = Root("HidCommandSender", typeof(HidCommandSender));
            Set(start.GetComponent<GameStart>(), "hidCommandSender", sender.GetComponent<HidCommandSender>());
            Activate(start, sender);
        });
        Player.RegisterScene("Run", () =>
        {
            // Indexes used below: 5 is UIManager, 9 is Title.
            var roots = new[]
            {
                Root("LocalizationSystem", typeof(LocalizationSystem)),
                Root("MainThreadDispatcher", typeof(MainThreadDispatcher)),
                Root("EvdeRoDeviceManager", typeof(EvdeRoDeviceManager)),
                Root("SteamVRConfigManager", typeof(SteamVRConfigManager)),
                Root("OpenTrackLauncher", typeof(OpenTrackLauncher)),
                Root("UIManager", typeof(UIManager)),
                Root("InspectionManagement", typeof(InspectionManagement)),
                Root("RecommendedConfiguration", typeof(RecommendedConfiguration)),
                Root("LanguageSwitcher", typeof(LanguageSwitcher)),
                Root("Title", typeof(Text), typeof(LocalizedText)),
                Root("HidCommandSender", typeof(HidCommandSender)),
            };
            // StepObject exists only as the child that wiring made for a UIManager field of that
            // name.
            roots[5].transform.Find("StepObject").gameObject.AddComponent<GuideContainer>();
            var title = roots[9].GetComponent<LocalizedText>();
            title.localizationKey = "ui.title.app_name_text";
            // Replaces the child Text that wiring made for legacyText with the Text on the title
            // root itself.
            title.legacyText = roots[9].GetComponent<Text>();
            Activate(roots);
        });
        Player.RegisterScene("Okra", () =>
        {
            Activate(Root("OkraStandaloneController", typeof(OkraStandaloneController)), Root("OkraDeviceInfo", typeof(OkraDeviceInfo)));
        });
    }

    /// <summary>
    /// The object is inactive from the start, so adding and wiring components activates nothing.
    /// </summary>
    private static GameObject Root(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (var type in components) Wire(go.AddComponent(type));
        return go;
    }

    private static void Activate(params GameObject[] roots)
    {
        foreach (var root in roots)
            foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true)) Wire(script);
        // Roots are activated in the order given, and only after all of them are wired.
        foreach (var root in roots) root.SetActive(true);
    }

    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

    private static void Wire(Component script)
    {
        // Only scripts from the game's own assembly are wired; engine and UI components keep their
        // fields.
        if (script.GetType().Assembly != typeof(GameStart).Assembly) return;
        // Walks up the base classes with DeclaredOnly, so each private field of a base class is
        // seen once.
        for (var type = script.GetType(); type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // A field counts as set whenever it holds any UnityEngine.Object, even a destroyed
                // one, so wiring the same script twice creates nothing new.
                if (!(field.IsPublic || field.IsDefined(typeof(SerializeField))) || field.GetValue(script) is UnityEngine.Object) continue;
                if (field.FieldType == typeof(Sprite) || field.FieldType == typeof(TMP_FontAsset))
                    field.SetValue(script, Activator.CreateInstance(field.FieldType) is UnityEngine.Object asset ? Named(asset, field.Name) : null);
                else if (field.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(field.FieldType))
                    field.SetValue(script, Child(script.transform, field.Name, field.FieldType));
            }
    }

    private static UnityEngine.Object Named(UnityEngine.Object asset, string name) { asset.name = name; return asset; }

    private static object Child(Transform parent, string name, Type type)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        if (type == typeof(GameObject)) return go;
        if (type == typeof(Transform)) return go.transform;
        var component = go.AddComponent(type);
        switch (component)
        {
            // A Button field named startBtn gives a child startBtn with a grandchild Text holding
            // TextMeshProUGUI; the label is created but not assigned to anything.
            case Button _: Child(go.transform, "Text", typeof(TextMeshProUGUI)); break;
            case Toggle _: Child(go.transform, "Label", typeof(Text)); break;
            case TMP_InputField input: input.textComponent = (TMP_Text)Child(go.transform, "Text", typeof(TextMeshProUGUI)); break;
            case TMP_Dropdown dropdown:
                dropdown.captionText = (TMP_Text)Child(go.transform, "Label", typeof(TextMeshProUGUI));
                dropdown.itemText = (TMP_Text)Child(go.transform, "Item Label", typeof(TextMeshProUGUI));
                break;
        }
        return component;
    }
}
