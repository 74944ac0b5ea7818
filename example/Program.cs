// The host's part and no more: loads the plug-in as BepInEx would, with the working directory
// standing for the game's folder, and runs Unity's frame loop on a script of a user's input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Program
{
    private const int FramesPerSecond = 60;
    private static int _frame;

    public static void Main()
    {
        Run(Console.In, Console.Out);
    }

    /// <summary>
    /// Runs a script in a fresh world, printing to output, and hands back the plug-in it loaded.
    /// </summary>
    public static BaseUnityPlugin Run(TextReader script, TextWriter output)
    {
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            _frame = 0;
            Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Screen.width = 1280;
            Screen.height = 720;
            Keyboard.current = new Keyboard();
            GUI.ClearFocus();
            SteamClient.User = null;
            SteamMatchmaking.Clear();
            CharacterSelectHandler_online.clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence = 0;
            SteamManager.instance = new SteamManager();

            BaseUnityPlugin plugin = new BoplLobbyBrowserPlugin();
            Send(plugin, "Awake");
            Send(plugin, "Start");
            string line;
            while ((line = script.ReadLine()) != null)
            {
                Execute(plugin, line.Trim());
            }
            return plugin;
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    private static void Execute(BaseUnityPlugin plugin, string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        Console.WriteLine("> " + line);
        switch (words[0])
        {
            case "screen":
                Screen.width = int.Parse(words[1]);
                Screen.height = int.Parse(words[2]);
                return;
            case "steam":
                SteamClient.User = words[1] == "off" ? (Friend?)null : new Friend(ulong.Parse(words[1]), words[2]);
                return;
            case "lobby":
                // lobby ID near|far MAX VERSION MEMBER..., each MEMBER as ID:NAME:PING_MS
                List<(Friend, float)> members = words.Skip(5)
                    .Select(word => word.Split(':'))
                    .Select(parts => (new Friend(ulong.Parse(parts[0]), parts[1]), float.Parse(parts[2]) / 1000f))
                    .ToList();
                SteamMatchmaking.Publish(ulong.Parse(words[1]), words[2] == "near", int.Parse(words[3]), words[4], members);
                return;
            case "key":
                Frame(plugin, new[] { Enum.Parse<Key>(words[1], true) }, 0, null);
                break;
            case "type":
                string text = line.Substring("type ".Length);
                IEnumerable<Key> letters = text.ToUpperInvariant().Where(c => c >= 'A' && c <= 'Z').Select(c => Key.A + (c - 'A'));
                Frame(plugin, letters, 0, text);
                break;
            case "click":
                Frame(plugin, Array.Empty<Key>(), int.Parse(words[1]), null);
                break;
            case "wait":
                for (int i = (int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) * FramesPerSecond); i > 0; i--)
                {
                    Frame(plugin, Array.Empty<Key>(), 0, null);
                }
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                return;
        }
        Console.WriteLine(GUI.drawn.Count == 0 ? "(window closed)" : string.Join(Environment.NewLine, GUI.drawn));
    }

    /// <summary>
    /// One frame: Update, then OnGUI. As in Unity, a click or typing is handled in an event pass
    /// of OnGUI before the repaint pass that is shown.
    /// </summary>
    private static void Frame(BaseUnityPlugin plugin, IEnumerable<Key> keys, int click, string typed)
    {
        _frame++;
        Time.unscaledTime = Time.realtimeSinceStartup = (float)_frame / FramesPerSecond;
        Keyboard.current.pressedThisFrame.Clear();
        Keyboard.current.pressedThisFrame.UnionWith(keys);
        Send(plugin, "Update");
        if (click != 0 || typed != null)
        {
            GUI.BeginPass(click, typed);
            Send(plugin, "OnGUI");
        }
        GUI.BeginPass(0, null);
        Send(plugin, "OnGUI");
    }

    /// <summary>
    /// Calls one of the plug-in's Unity messages, found by name as Unity finds them.
    /// </summary>
    private static void Send(BaseUnityPlugin plugin, string message)
    {
        plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
    }
}
