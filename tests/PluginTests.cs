/*
 * Checks that loading the plug-in registers its item names, strings, a building model, a recipe,
 * two key binds and the overlay component. It also checks that recipe 6010 unlocks on the first
 * frame when no tech gate is set, or only once the configured tech is unlocked.
 */
using CommonAPI.Systems;
using UnityEngine;
using Xunit;

namespace StockExchange.Tests
{
    public class PluginTests : HostTest
    {
        [Fact]
        public void Load_RegistersContentKeyBindsAndOverlay()
        {
            Assert.True(Plugin.Registered);
            Assert.Equal("SECoinName", ProtoRegistry.items[6008].Name);
            Assert.Equal("能量币", ProtoRegistry.strings["SECoinName"][0]);
            // The building item reuses a fractionator prefab.
            Assert.Contains("fractionator", ProtoRegistry.models[ProtoRegistry.items[6009].ModelIndex].PrefabPath);
            RecipeProto recipe = ProtoRegistry.recipes[6010];
            // One of item 2314 makes one building item 6009.
            Assert.Equal(new[] { 2314 }, recipe.Items);
            Assert.Equal(new[] { 1 }, recipe.ItemCounts);
            Assert.Equal(new[] { 6009 }, recipe.Results);
            Assert.Equal(new[] { 1 }, recipe.ResultCounts);
            Assert.Equal((int)KeyCode.F6, Plugin.ToggleMarketKey.defaultBind.key.keyCode);
            Assert.Equal((int)KeyCode.F7, Plugin.ToggleChartKey.defaultBind.key.keyCode);
            Assert.NotNull(host.PluginObject.GetComponent<MarketOverlay>());
        }

        [Fact]
        public void RecipeUnlock_AtOnceWithoutGate_ElseOnceTheTechIs()
        {
            host.Frame();
            Assert.True(GameMain.history.RecipeUnlocked(6010));

            // A fresh history drops the unlock from the first frame, so the gate starts closed.
            GameMain.history = new GameHistoryData();
            host.Plugin.Config["UnlockTechId"].SetSerializedValue("1001");
            host.Frame();
            Assert.False(GameMain.history.RecipeUnlocked(6010));
            // Once the tech is unlocked, the next frame unlocks the recipe.
            GameMain.history.UnlockTech(1001);
            host.Frame();
            Assert.True(GameMain.history.RecipeUnlocked(6010));
        }
    }
}
