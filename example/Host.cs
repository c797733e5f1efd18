using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StockExchange.Example
{
    /// <summary>
    /// The host's part and no more: loads the plug-in as BepInEx does, builds a small stand-in world
    /// and runs frames as Unity does.
    /// </summary>
    public class Host
    {
        public const int ExchangeId = 1;
        public const int StockFractionatorId = 2;
        public const int OutputBelt = 1;
        private const int BeltCapacity = 20;

        // The local system comes first.
        private static readonly string[] StarNames = { "Kepler", "Vega", "Altair", "Deneb", "Rigel", "Sirius", "Antares", "Polaris" };

        public readonly GameObject PluginObject;
        public readonly Plugin Plugin;
        public readonly FactorySystem Factory;
        public readonly CargoTraffic Traffic = new CargoTraffic();
        public readonly PowerNetwork Network = new PowerNetwork { consumerRatio = 1.0 };
        public readonly UIFractionatorWindow Window;

        public Host()
        {
            Input.keysDown.Clear();
            Input.mouseButtonsDown.Clear();
            Localization.CurrentLanguageLCID = 1033;
            // BepInEx loads the plug-in on a game object of its own before any game is loaded.
            PluginObject = new GameObject("BepInEx_Manager");
            Plugin = PluginObject.AddComponent<Plugin>();

            StarData[] stars = new StarData[StarNames.Length];
            for (int i = 0; i < stars.Length; i++)
                stars[i] = new StarData { index = i, seed = 7919 * i + 1023, astroId = (i + 1) * 100, name = StarNames[i], displayName = StarNames[i] };

            for (int i = 0; i < 3; i++) Traffic.NewBelt(BeltCapacity);
            PlanetFactory factory = new PlanetFactory
            {
                cargoTraffic = Traffic,
                entityPool = new[] { default, new EntityData { protoId = 6009 }, new EntityData { protoId = 2314 } },
                powerSystem = new PowerSystem
                {
                    consumerPool = new[] { default, new PowerConsumerComponent { networkId = 1 } },
                    netPool = new[] { null, Network }
                }
            };
            Factory = new FactorySystem { factory = factory, planet = new PlanetData { star = stars[0] }, fractionatorPool = new FractionatorComponent[3], fractionatorCursor = 3 };
            factory.factorySystem = Factory;
            // The exchange: belt 1 is its output, belts 2 and 3 its inputs; seed 2 buys coins.
            Factory.fractionatorPool[ExchangeId] = new FractionatorComponent { id = ExchangeId, entityId = 1, pcId = 1, belt0 = OutputBelt, belt1 = 2, belt2 = 3, seed = 2 };
            // A stock fractionator beside it, with the throughput caps that the exchange clears on its own.
            Factory.fractionatorPool[StockFractionatorId] = new FractionatorComponent { id = StockFractionatorId, entityId = 2, fluidInputMax = 40, productOutputMax = 20, fluidOutputMax = 20 };

            GameMain.gameTick = 0;
            GameMain.data = new GameData { factories = new[] { factory }, factoryCount = 1 };
            GameMain.history = new GameHistoryData();
            GameMain.galaxy = new GalaxyData { stars = stars, starCount = stars.Length };
            GameMain.localStar = stars[0];
            GameMain.mainPlayer = new Player();
            Window = new UIFractionatorWindow { fractionatorId = ExchangeId, factorySystem = Factory };
            UIRoot.instance = new UIRoot { uiGame = new UIGame { fractionatorWindow = Window } };
        }

        public ref FractionatorComponent Exchange => ref Factory.fractionatorPool[ExchangeId];

        /// <summary>One frame: the game's tick, then Update, then OnGUI; keys and clicks last one frame.</summary>
        public void Frame()
        {
            GameMain.gameTick++;
            PluginObject.SendMessage("Update");
            PluginObject.SendMessage("OnGUI");
            Input.keysDown.Clear();
            Input.mouseButtonsDown.Clear();
        }

        public void Key(KeyCode key)
        {
            Input.keysDown.Add(key);
            Frame();
        }

        /// <summary>A left click at a GUI point; GUI points start top left, the mouse bottom left.</summary>
        public void Click(float x, float y)
        {
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
            Input.mouseButtonsDown.Add(0);
            Frame();
        }

        /// <summary>One OnGUI pass, returned as the lines that it draws.</summary>
        public string Gui()
        {
            StringWriter text = new StringWriter();
            GUI.output = text;
            try
            {
                PluginObject.SendMessage("OnGUI");
            }
            finally
            {
                GUI.output = null;
            }
            return text.ToString();
        }

        /// <summary>Puts up to count items on a belt, one a cargo, and returns how many went on.</summary>
        public int Put(int belt, int item, int count)
        {
            int put = 0;
            while (put < count && Traffic.TryInsertItemAtHead(belt, item, 1, 0)) put++;
            return put;
        }

        public List<Cargo> Take(int belt)
        {
            List<Cargo> taken = new List<Cargo>();
            int item;
            while ((item = Traffic.TryPickItemAtRear(belt, 0, null, out byte stack, out byte inc)) > 0)
                taken.Add(new Cargo { item = item, stack = stack, inc = inc });
            return taken;
        }
    }
}
