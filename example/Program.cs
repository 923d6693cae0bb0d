// Does the loader's and the game's part: a running game with a few recipes and a queue, the plugin
// loaded as the loader loads it, the replicator window opened, the button clicked, then the unload.
using System;
using System.Linq;
using QuavaVex.HandCraftedTrinkets;
using UnityEngine;
using UnityEngine.UI;

GameMain.isRunning = true;
GameMain.mainPlayer = new Player();
RecipeProto Recipe(int id, int timeSpend, bool handcraft) => new RecipeProto
{
    ID = id, TimeSpend = timeSpend, Handcraft = handcraft,
    Items = [1001], ItemCounts = [1], Results = [id + 2000], ResultCounts = [1],
};
LDB.recipes = new RecipeProtoSet { dataArray = [Recipe(1, 60, false), Recipe(2, 120, false), Recipe(3, 60, true), Recipe(4, 0, false)] };
string HandCraftable() => string.Join(", ", LDB.recipes.dataArray.Where(r => r.Handcraft).Select(r => r.ID));

// Two gears feed one motor: the gear task's products go to the motor task, its parent.
MechaForge forge = GameMain.mainPlayer.mecha.forge;
forge.tasks.Add(new ForgeTask
{
    count = 2, tickSpend = 60, parentTaskIndex = 1, itemIds = [1101], itemCounts = [1], served = [2],
    productIds = [1201], productCounts = [1], produced = [0],
});
forge.tasks.Add(new ForgeTask
{
    count = 1, tickSpend = 120, itemIds = [1201], itemCounts = [2], served = [0],
    productIds = [2001], productCounts = [1], produced = [0],
});

GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();

UIReplicatorWindow window = new GameObject("Replicator Window", typeof(RectTransform)).AddComponent<UIReplicatorWindow>();
window._OnOpen();
window._OnUpdate();
Console.WriteLine($"Hand-craftable after opening: {HandCraftable()}");
Button button = window.transform.Find("panel-bg").Find("Hand Crafted Trinkets Complete Queue").gameObject.GetComponent<Button>();
Console.WriteLine($"Button clickable: {button.interactable}");
button.OnPointerClick();
window._OnUpdate();
Console.WriteLine($"Tasks left: {forge.tasks.Count}; button clickable: {button.interactable}");
window._OnFree();

UnityEngine.Object.Destroy(loader);
Console.WriteLine($"Hand-craftable after unload: {HandCraftable()}");
