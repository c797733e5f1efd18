/*
 * Reads standard input one line at a time, splits each line on spaces and passes the words to Run.
 * Run turns them into calls on a single Host, so each command changes the same world and the
 * effects carry over to later lines. A line with bad arguments only prints a message, and the loop
 * goes on. The loop ends at "quit" or at the end of input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace StockExchange.Example
{
    /// <summary>
    /// The start: loads the plug-in into a stand-in world and runs the commands typed on standard
    /// input, one a line.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed once at start and again after an unknown command, so it doubles as the help
        /// text.
        /// </summary>
        private const string Commands = "put BELT ITEM COUNT, take BELT, tick N, skip N, key KEYCODE, click X Y, open, close, power RATIO, lang LCID, set KEY VALUE, tech ID, gui, state, quit";

        private static void Main()
        {
            Host host = new Host();
            Console.WriteLine("Commands: " + Commands);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries drops the empty words that doubled or leading spaces would
                // give, so a blank line ends up with zero words and is skipped below.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                // The filter catches a missing word (IndexOutOfRangeException), text that is not a
                // number (FormatException), an unknown key name (ArgumentException from
                // Enum.Parse) and a setting value that cannot be converted. Any other exception
                // passes through and ends the program.
                try
                {
                    Run(host, words);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidCastException)
                {
                    Console.WriteLine("bad arguments: " + line);
                }
            }
        }

        private static void Run(Host host, string[] words)
        {
            switch (words[0])
            {
                case "put":
                    // Put stops at the first cargo the belt refuses, so the printed count can be
                    // lower than COUNT: "put 1 6008 25" on an empty belt of capacity 20 prints
                    // "put 20".
                    Console.WriteLine($"put {host.Put(Int(words[1]), Int(words[2]), Int(words[3]))} on belt {words[1]}");
                    break;
                case "take":
                    Console.WriteLine($"took from belt {words[1]}: {Items(host.Take(Int(words[1])))}");
                    break;
                case "tick":
                    // Each pass runs a full frame (tick, Update, OnGUI); an N of zero or less runs
                    // none.
                    for (int i = Int(words[1]); i > 0; i--) host.Frame();
                    break;
                case "skip":
                    // Moves the tick counter without running Update or OnGUI, so the plug-in sees
                    // the jump only at the next frame.
                    GameMain.gameTick += long.Parse(words[1], CultureInfo.InvariantCulture);
                    break;
                case "key":
                    // The match ignores case, so "f6" and "F6" both give KeyCode.F6.
                    host.Key((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    break;
                case "click":
                    // X and Y are GUI coordinates with the origin at top left; Host.Click flips Y
                    // into mouse space.
                    host.Click(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                    break;
                case "open":
                case "close":
                    // Only sets the window's flag; no frame runs, so the plug-in reacts on the
                    // next tick, key or click.
                    host.Window.active = words[0] == "open";
                    break;
                case "power":
                    // This is the network that the exchange's power consumer (pcId 1) points to,
                    // so the ratio is what the exchange is supplied with.
                    host.Network.consumerRatio = double.Parse(words[1], CultureInfo.InvariantCulture);
                    break;
                case "lang":
                    Localization.CurrentLanguageLCID = Int(words[1]);
                    break;
                case "set":
                    // Settings are looked up by key alone, for example "set TaxRate 0.2". The text
                    // is converted in the invariant culture, and a value that does not fit the
                    // setting's type throws into Main's filter.
                    ConfigEntryBase entry = host.Plugin.Config[words[1]];
                    if (entry == null) Console.WriteLine("unknown setting: " + words[1]);
                    else entry.SetSerializedValue(words[2]);
                    break;
                case "tech":
                    // Only marks the tech as researched. Whether recipe 6010 unlocks is left to
                    // the plug-in and shows in the state command's last line.
                    GameMain.history.UnlockTech(Int(words[1]));
                    break;
                case "gui":
                    Console.Write(host.Gui());
                    break;
                case "state":
                    PrintState(host);
                    break;
                default:
                    Console.WriteLine($"unknown command: {words[0]} (commands: {Commands})");
                    break;
            }
        }

        private static void PrintState(Host host)
        {
            // Copies the struct out of the pool, so the lines below print one consistent snapshot.
            FractionatorComponent exchange = host.Exchange;
            Console.WriteLine($"tick {GameMain.gameTick}; exchange seed {exchange.seed}: input {exchange.fluidInputCount}, output {exchange.productOutputCount}, progress {exchange.progress}");
            for (int belt = 1; belt <= 3; belt++)
                Console.WriteLine($"belt {belt}: {Items(host.Traffic.CargoOn(belt))}");
            Dictionary<int, int> package = GameMain.mainPlayer.package;
            Console.WriteLine("package: " + (package.Count == 0 ? "empty" : string.Join(", ", package.Select(p => $"{p.Key} x{p.Value}"))));
            Console.WriteLine($"navigation: {GameMain.mainPlayer.navigation.indicatorAstroId}");
            Console.WriteLine("recipe 6010: " + (GameMain.history.RecipeUnlocked(6010) ? "unlocked" : "locked"));
        }

        private static string Items(IEnumerable<Cargo> cargo)
        {
            // Cargo is grouped by item and the stack sizes are summed, so three cargos of 6008
            // with stack 1 print "6008 x3".
            string text = string.Join(", ", cargo.GroupBy(c => c.item).Select(g => $"{g.Key} x{g.Sum(c => c.stack)}"));
            // Nothing to group gives an empty join, which is shown as "empty".
            return text.Length == 0 ? "empty" : text;
        }

        private static int Int(string word)
        {
            return int.Parse(word, CultureInfo.InvariantCulture);
        }
    }
}
