// The host's part that Unity and its scene would do, and the user's part, a line at a time from standard input:
// `Name some text` types into the Text field Name, a bare name clicks the button of that name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Field names whose created UI objects start inactive, as hidden panels would; every other UI
    /// object made by Scene starts active.
    /// </summary>
    private static readonly string[] Hidden = { "Login", "Registrer", "Account_Image", "New_Version", "Button_Games", "Mex_Error_Account", "Loading", "Image_Toogle" };
    /// <summary>
    /// Launcher fields that Scene sets to the server address plus "/" and the field name, so each
    /// link button opens an address on that server.
    /// </summary>
    private static readonly string[] Links = { "Web_Site", "News_1", "News_2", "Social_1", "Social_2", "Social_3", "Extra_1" };

    // The scene: Launcher, Player, Controls and SpiritSanctuary wired to each other and to a UI object a field,
    // with the inspector's settings pointing at the download server.
    public static MonoBehaviour[] Scene(string server)
    {
        // Drops the behaviours and coroutines of any earlier scene, so calling Scene again, as the
        // tests do to relaunch, leaves only these four scripts running.
        PlayerLoop.Reset();
        // AddComponent registers each script with PlayerLoop, so Start and Update run in the order
        // Launcher, Player, Controls, SpiritSanctuary; callers also index the returned array in
        // that order.
        Launcher launcher = new GameObject("Launcher").AddComponent<Launcher>();
        Player player = new GameObject("Player").AddComponent<Player>();
        Controls controls = new GameObject("Controls").AddComponent<Controls>();
        SpiritSanctuary game = new GameObject("SpiritSanctuary").AddComponent<SpiritSanctuary>();
        launcher.Target = player.gameObject;
        player.Target = launcher.gameObject;
        controls.Player_Target = player.gameObject;
        controls.Launcher_Target = launcher.gameObject;
        MonoBehaviour[] scene = { launcher, player, controls, game };
        foreach (MonoBehaviour behaviour in scene)
        {
            // Only public fields are filled, and the Target fields set above are skipped because
            // they are no longer null.
            foreach (FieldInfo field in behaviour.GetType().GetFields())
            {
                if (field.GetValue(behaviour) == null && (field.FieldType == typeof(GameObject) || field.FieldType.IsSubclassOf(typeof(Component))))
                {
                    // Each UI object is named after its field, which is how Print and the command
                    // loop in Main refer to it.
                    GameObject ui = new GameObject(field.Name);
                    ui.SetActive(!Hidden.Contains(field.Name));
                    // A Transform field gets the object's own transform, since
                    // AddComponent<Transform> would make a second one; any other component type is
                    // added new to the object.
                    field.SetValue(behaviour, field.FieldType == typeof(GameObject) ? ui : field.FieldType == typeof(Transform) ? ui.transform : ui.AddComponent(field.FieldType));
                }
            }
        }
        launcher.Version_Url = server + "/version.zip";
        launcher.Download_Url = server + "/VelraRix-Test.zip";
        launcher.Temp_Path = "Temp";
        game.Download_Url = server + "/SpiritSanctuary.zip";
        foreach (string link in Links)
        {
            // A name with no public Launcher field makes GetField return null and SetValue throw.
            typeof(Launcher).GetField(link).SetValue(launcher, server + "/" + link);
        }
        return scene;
    }

    public static void Main(string[] args)
    {
        MonoBehaviour[] scene = Scene(args.Length > 0 ? args[0] : "http://127.0.0.1:8000");
        // Runs at least one frame so every Start runs, then keeps going while coroutines wait, for
        // up to 10 seconds.
        PlayerLoop.Run(10);
        Print(scene);
        string line;
        // Ends when a script calls Application.Quit or standard input runs out.
        while (!PlayerLoop.Quitting && (line = Console.ReadLine()) != null)
        {
            // Splitting into at most two parts keeps the spaces in the text: "Account_Name alice
            // smith" gives "Account_Name" and "alice smith".
            string[] words = line.Trim().Split(' ', 2);
            bool found = false;
            foreach (MonoBehaviour behaviour in scene)
            {
                // Only parameterless public instance methods declared on the script class itself
                // count as buttons, so inherited MonoBehaviour members are never matched.
                MethodInfo button = behaviour.GetType().GetMethod(words[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                // Every script is tried, so a name found on several acts on each; on one script a
                // Text field wins over a method of the same name.
                if (behaviour.GetType().GetField(words[0])?.GetValue(behaviour) is Text text)
                {
                    // A bare Text name clears that field.
                    text.text = words.Length > 1 ? words[1] : "";
                    found = true;
                }
                else if (button != null && words.Length == 1)
                {
                    found = true;
                    try
                    {
                        button.Invoke(behaviour, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        // Reflection wraps whatever the method throws, so the inner exception is
                        // printed and the loop goes on.
                        Console.Error.WriteLine(e.InnerException);
                    }
                }
            }
            if (!found)
            {
                Console.WriteLine("There is no button or text named " + words[0] + ".");
            }
            // Frames run after each command so coroutines a click started can finish before the
            // state is printed.
            PlayerLoop.Run(10);
            Print(scene);
        }
    }

    // The UI objects that are active, and the texts and slider values that are set.
    private static void Print(MonoBehaviour[] scene)
    {
        List<string> active = new List<string>();
        foreach (MonoBehaviour behaviour in scene)
        {
            foreach (FieldInfo field in behaviour.GetType().GetFields())
            {
                object value = field.GetValue(behaviour);
                if (value is Text text && text.text != "")
                {
                    Console.WriteLine(field.Name + ": " + text.text);
                }
                else if (value is Slider slider && slider.value != 0)
                {
                    Console.WriteLine(behaviour.gameObject.name + "." + field.Name + ": " + slider.value + " / " + slider.maxValue);
                }
                else if (!field.Name.EndsWith("Target") && (value as GameObject ?? (value as Behaviour)?.gameObject ?? (value as Transform)?.gameObject)?.activeSelf == true)
                {
                    active.Add(field.Name);
                }
            }
        }
        Console.WriteLine("Shown: " + string.Join(", ", active));
    }
}
