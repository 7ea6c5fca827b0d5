/*
 * Turns one line of text into an action on the running scene. The first word picks the command,
 * objects are found by path through Player.FindAny, and UI components are driven by setting their
 * values or invoking their events directly rather than through input. Other commands print state,
 * press keys, call script methods by reflection, or pass orientations to the HID and native device
 * layers. Any exception is caught and printed, and the return value tells the caller when the next
 * line may run.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The start's input commands (click, type, toggle, select, key, call, wait, show, gui, hid, okra,
/// quit), run on the main thread between frames. Run returns the time until which the next waits.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Native entry that okra quat feeds; its four numbers go through in the order they appear on
    /// the line.
    /// </summary>
    [DllImport("okra_imu_sdk1.0.5", CallingConvention = CallingConvention.Cdecl)]
    private static extern void OkraStub_SetQuaternion(float w, float x, float y, float z);

    /// <summary>
    /// The invariant culture makes "0.5" parse the same on any locale; bad text throws
    /// FormatException, which Run reports.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Every command except wait returns Time.time, so the next line may run in the same frame; at
    /// Time.time 10, "wait 2" returns 12.
    /// </summary>
    public static float Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Time.time;
        try
        {
            // Rejoins the words from index from with single spaces, so "type Name hello   world"
            // passes "hello world".
            string rest(int from) => string.Join(" ", words.Skip(from));
            // A missing argument word throws IndexOutOfRangeException, which the catch below
            // reports as a failed command.
            switch (words[0])
            {
                case "wait": return Time.time + F(words[1]);
                case "quit": Application.Quit(); break;
                case "gui": foreach (var text in Player.GuiText) Console.WriteLine($"gui: {text}"); break;
                case "key": Player.PressKey(Enum.Parse<KeyCode>(words[1], true)); break;
                case "show": Console.WriteLine($"show {words[1]}: {Describe(Find(words[1]))}"); break;
                // Checks activeInHierarchy before interactable and prints which one blocks the
                // click; only then are the onClick listeners invoked.
                case "click":
                    var button = Find(words[1]).GetComponent<Button>();
                    if (!button.gameObject.activeInHierarchy) Console.WriteLine($"click {words[1]}: not active");
                    else if (!button.interactable) Console.WriteLine($"click {words[1]}: not interactable");
                    else button.onClick.Invoke();
                    break;
                case "type":
                    var go = Find(words[1]);
                    string value = rest(2);
                    // A TMP_InputField is preferred over a legacy InputField, and onEndEdit fires
                    // after the text is set so listeners read the new value.
                    if (go.GetComponent<TMP_InputField>() is TMP_InputField tmp) { tmp.text = value; tmp.onEndEdit.Invoke(value); }
                    else { var input = go.GetComponent<InputField>(); input.text = value; input.onEndEdit.Invoke(value); }
                    break;
                // Any third word other than on, such as off, sets the toggle false.
                case "toggle": Find(words[1]).GetComponent<Toggle>().isOn = words[2] == "on"; break;
                case "select": Find(words[1]).GetComponent<TMP_Dropdown>().value = int.Parse(words[2]); break;
                case "call": Call(words[1], words[2], words.Skip(3).ToArray()); break;
                // The when guards pick the hid subcommand, and an unknown one falls to default;
                // add takes two integers followed by the rest of the line as one name.
                case "hid" when words[1] == "add": GlassesStandIn.Add(int.Parse(words[2]), int.Parse(words[3]), rest(4)); break;
                case "hid" when words[1] == "remove": GlassesStandIn.Remove(rest(2)); break;
                case "hid" when words[1] == "quat": GlassesStandIn.SetOrientation(words[2], F(words[3]), F(words[4]), F(words[5]), F(words[6])); break;
                case "okra" when words[1] == "quat": OkraStub_SetQuaternion(F(words[2]), F(words[3]), F(words[4]), F(words[5])); break;
                default: Console.WriteLine($"unknown command: {line}"); break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"command failed: {line}: {e.Message}");
        }
        return Time.time;
    }

    private static GameObject Find(string path) => Player.FindAny(path) ?? throw new ArgumentException($"no object {path}");

    private static void Call(string path, string method, string[] args)
    {
        foreach (var component in Find(path).GetComponents<MonoBehaviour>())
        {
            // Takes the first public method with this name and argument count; other overloads
            // with the same count are not tried.
            var info = component.GetType().GetMethods().FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
            if (info == null) continue;
            // Each word is converted to its parameter's type, so "call Panel SetPort 5000" passes
            // the int 5000 to an int parameter.
            var values = info.GetParameters().Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object result = info.Invoke(component, values);
            if (info.ReturnType != typeof(void)) Console.WriteLine($"call {path} {method}: {result}");
            return;
        }
        // Reached only when no MonoBehaviour on the object has a matching method.
        throw new MissingMethodException($"{path} has no public {method} with {args.Length} arguments");
    }

    private static string Describe(GameObject go)
    {
        string s = $"active={go.activeInHierarchy}";
        // The switch takes the first matching case for each component, so RectTransform must stay
        // above Transform to keep rotation out of UI objects' lines.
        foreach (var c in go.GetComponents<Component>())
            switch (c)
            {
                case Text t: s += $" text=\"{t.text}\" color={t.color}"; break;
                case TMP_Text t: s += $" text=\"{t.text}\" color={t.color}"; break;
                // A missing or destroyed sprite prints as none.
                case Image i: s += $" sprite={(i.sprite ? i.sprite.name : "none")} color={i.color}"; break;
                case Toggle t: s += $" isOn={t.isOn}"; break;
                case TMP_Dropdown d: s += $" value={d.value} caption=\"{d.captionText?.text}\""; break;
                case TMP_InputField i: s += $" text=\"{i.text}\" interactable={i.interactable}"; break;
                case InputField i: s += $" text=\"{i.text}\""; break;
                case Button b: s += $" interactable={b.interactable}"; break;
                case RectTransform _: break;
                case Transform t: s += $" rotation={t.rotation.eulerAngles}"; break;
            }
        return s;
    }
}
