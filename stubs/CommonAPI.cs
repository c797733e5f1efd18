// Stand-in for CommonAPI, the game's modding library, which no registry serves: its dependency
// attribute, the key bind system and the proto registry, which keeps what is registered where the
// example and the tests can read it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CommonAPI
{
    public static class CommonAPIPlugin
    {
        public const string GUID = "common-api.CommonAPI";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommonModuleDependency : Attribute
    {
        public CommonModuleDependency(params string[] modules)
        {
        }
    }
}

namespace CommonAPI.Systems
{
    public abstract class KeyBindAction
    {
        public BuiltinKey defaultBind;
    }

    public class PressKeyBind : KeyBindAction
    {
        // True in the frame the bound key goes down.
        public bool keyValue => Input.GetKeyDown((KeyCode)defaultBind.key.keyCode);
    }

    public static class CustomKeyBindSystem
    {
        private static readonly Dictionary<string, KeyBindAction> keyBinds = new Dictionary<string, KeyBindAction>();

        public static void RegisterKeyBind<T>(BuiltinKey key) where T : KeyBindAction, new()
        {
            keyBinds["KEY" + key.name] = new T { defaultBind = key };
        }

        public static KeyBindAction GetKeyBind(string id)
        {
            return keyBinds.TryGetValue("KEY" + id, out KeyBindAction keyBind) ? keyBind : null;
        }
    }

    public static class ProtoRegistry
    {
        // Each name key holds its Chinese and its English text.
        public static readonly Dictionary<string, string[]> strings = new Dictionary<string, string[]>();
        public static readonly Dictionary<int, ItemProto> items = new Dictionary<int, ItemProto>();
        public static readonly Dictionary<int, ModelProto> models = new Dictionary<int, ModelProto>();
        public static readonly Dictionary<int, RecipeProto> recipes = new Dictionary<int, RecipeProto>();

        public static void RegisterString(string key, string cnTrans, string enTrans)
        {
            strings[key] = new[] { cnTrans, enTrans };
        }

        public static ItemProto RegisterItem(int id, string name, string description, string iconPath, int gridIndex, int stackSize)
        {
            ItemProto item = new ItemProto { ID = id, Name = name, Description = description, IconPath = iconPath, GridIndex = gridIndex, StackSize = stackSize };
            items[id] = item;
            return item;
        }

        // Gives the item a building model that is built from the prefab at prefabPath.
        public static ModelProto RegisterModel(int id, ItemProto item, string prefabPath)
        {
            ModelProto model = new ModelProto { ID = id, PrefabPath = prefabPath };
            models[id] = model;
            item.ModelIndex = id;
            return model;
        }

        public static RecipeProto RegisterRecipe(int id, ERecipeType type, int time, int[] input, int[] inCounts, int[] output, int[] outCounts, string description)
        {
            RecipeProto recipe = new RecipeProto { ID = id, Type = type, TimeSpend = time, Items = input, ItemCounts = inCounts, Results = output, ResultCounts = outCounts, Description = description };
            recipes[id] = recipe;
            return recipe;
        }
    }
}
