// Stand-in for the game's own assembly, which no registry serves: its types in the global namespace, as
// in the game, with only the members that the plug-in and the example call. Belts are bounded queues,
// the history keeps what is unlocked, the player's package counts items, and the UI is plain state.
using System.Collections.Generic;

public static class GameMain
{
    public static GameData data;
    public static long gameTick;
    public static GameHistoryData history;
    public static GalaxyData galaxy;
    public static StarData localStar;
    public static Player mainPlayer;
}

public class GameData
{
    public PlanetFactory[] factories;
    public int factoryCount;
}

public class PlanetFactory
{
    public FactorySystem factorySystem;
    public CargoTraffic cargoTraffic;
    public EntityData[] entityPool;
    public PowerSystem powerSystem;
}

public class FactorySystem
{
    public PlanetFactory factory;
    public FractionatorComponent[] fractionatorPool;
    public int fractionatorCursor;
    public PlanetData planet;
}

public class PlanetData
{
    public StarData star;
}

public class StarData
{
    public int seed;
    public int index;
    public int astroId;
    public string name;
    public string displayName;
}

public class GalaxyData
{
    public StarData[] stars;
    public int starCount;
}

public struct FractionatorComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int belt0;
    public int belt1;
    public int belt2;
    public bool isOutput1;
    public bool isOutput2;
    public uint seed;
    public int fluidInputMax;
    public int productOutputMax;
    public int fluidOutputMax;
    public int fluidInputCount;
    public float fluidInputCargoCount;
    public int fluidInputInc;
    public int fluidOutputCount;
    public int fluidOutputInc;
    public int productOutputCount;
    public int progress;
    public bool isWorking;
}

public struct EntityData
{
    public int protoId;
}

public struct Cargo
{
    public int item;
    public byte stack;
    public byte inc;
}

/// <summary>
/// Each belt is a queue of at most `capacity` cargos: cargo goes on at its head and comes off at its rear.
/// </summary>
public class CargoTraffic
{
    private readonly List<Queue<Cargo>> belts = new List<Queue<Cargo>> { null };   // id 0 is no belt
    private readonly List<int> capacities = new List<int> { 0 };

    public int NewBelt(int capacity)
    {
        belts.Add(new Queue<Cargo>());
        capacities.Add(capacity);
        return belts.Count - 1;
    }

    public IEnumerable<Cargo> CargoOn(int beltId)
    {
        return belts[beltId];
    }

    public int GetItemIdAtRear(int beltId)
    {
        Queue<Cargo> belt = belts[beltId];
        return belt.Count > 0 ? belt.Peek().item : 0;
    }

    // A filter of 0 takes any item; `needs`, when given, lists the items that may be taken.
    public int TryPickItemAtRear(int beltId, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 0;
        inc = 0;
        Queue<Cargo> belt = belts[beltId];
        if (belt.Count == 0) return 0;
        Cargo rear = belt.Peek();
        if (filter != 0 && rear.item != filter) return 0;
        if (needs != null && System.Array.IndexOf(needs, rear.item) < 0) return 0;
        belt.Dequeue();
        stack = rear.stack;
        inc = rear.inc;
        return rear.item;
    }

    public bool TryInsertItemAtHead(int beltId, int itemId, byte stack, byte inc)
    {
        Queue<Cargo> belt = belts[beltId];
        if (belt.Count >= capacities[beltId]) return false;
        belt.Enqueue(new Cargo { item = itemId, stack = stack, inc = inc });
        return true;
    }
}

public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool;
    public PowerNetwork[] netPool;
}

public struct PowerConsumerComponent
{
    public int networkId;
}

public class PowerNetwork
{
    public double consumerRatio;
}

public class GameHistoryData
{
    private readonly HashSet<int> recipes = new HashSet<int>();
    private readonly HashSet<int> techs = new HashSet<int>();

    public bool RecipeUnlocked(int recipeId)
    {
        return recipes.Contains(recipeId);
    }

    public void UnlockRecipe(int recipeId)
    {
        recipes.Add(recipeId);
    }

    public bool TechUnlocked(int techId)
    {
        return techs.Contains(techId);
    }

    public void UnlockTech(int techId)
    {
        techs.Add(techId);
    }
}

public class Player
{
    public readonly Dictionary<int, int> package = new Dictionary<int, int>();
    public PlayerNavigation navigation = new PlayerNavigation();

    /// <summary>
    /// This stub adds every item and always returns count, ignoring itemInc, throwTrash, objId and
    /// useBan, and the package has no size limit. In the game, a full package takes fewer items.
    /// </summary>
    public int TryAddItemToPackage(int itemId, int count, int itemInc, bool throwTrash, int objId = 0, bool useBan = false)
    {
        package.TryGetValue(itemId, out int held);
        package[itemId] = held + count;
        return count;
    }
}

public class PlayerNavigation
{
    public int indicatorAstroId;
}

public class UIRoot
{
    public static UIRoot instance;
    public UIGame uiGame;
}

public class UIGame
{
    public UIFractionatorWindow fractionatorWindow;

    public void ShutFractionatorWindow()
    {
        if (fractionatorWindow != null) fractionatorWindow.active = false;
    }
}

public class UIFractionatorWindow
{
    public bool active;
    public int fractionatorId;
    public FactorySystem factorySystem;
}

public static class Localization
{
    public static int CurrentLanguageLCID = 1033;
}

public class ItemProto
{
    public int ID;
    public string Name;
    public string Description;
    public string IconPath;
    public int GridIndex;
    public int StackSize;
    public int ModelIndex;
}

public class ModelProto
{
    public int ID;
    public string PrefabPath;
}

public enum ERecipeType
{
    Assemble = 4
}

public class RecipeProto
{
    public int ID;
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public string Description;
}

public struct CombineKey
{
    public int keyCode;
    public byte modifier;

    public CombineKey(int keyCode, byte modifier)
    {
        this.keyCode = keyCode;
        this.modifier = modifier;
    }
}

public class BuiltinKey
{
    public string name;
    public CombineKey key;
}
