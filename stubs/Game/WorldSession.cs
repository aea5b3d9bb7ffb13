// Stand-in for the world part of loading a game: the network, the game object, the scene with its
// prefabs (items, crops and their plants, a bush, a loose stone, doors, a portal, a cart, a ship,
// creatures), the raid system, chat, console and text input.
using UnityEngine;

public static partial class GameSession
{
    static partial void OpenWorld()
    {
        Game.m_noMap = false;
        Game.m_worldLevel = 0;
        new GameObject("_NetworkRoot", typeof(ZNet));
        new GameObject("_GameMain", typeof(Game), typeof(RandEventSystem), typeof(TextInput));
        new GameObject("Chat", typeof(Chat));
        new GameObject("Console", typeof(Console));

        // The prefabs sit under an inactive holder, so they don't wake or take part in the world;
        // a copy (Instantiate) is a live object. The scene wakes once its prefabs are listed.
        Transform holder = new GameObject("_Prefabs").transform;
        holder.gameObject.SetActive(false);
        GameObject sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();

        GameObject Prefab(string name, string layer, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<ZNetView>();
            foreach (System.Type type in components) go.AddComponent(type);
            go.AddComponent<Collider>();
            scene.m_prefabs.Add(go);
            return go;
        }

        GameObject Item(string name, string itemName, int maxStack, float weight, int value)
        {
            ItemDrop drop = Prefab(name, "item", typeof(Rigidbody), typeof(ItemDrop)).GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = itemName;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            shared.m_value = value;
            return drop.gameObject;
        }

        GameObject Crop(string name, GameObject item, int amount, bool respawns)
        {
            Pickable pickable = Prefab(name, "piece", typeof(Pickable)).GetComponent<Pickable>();
            pickable.m_itemPrefab = item;
            pickable.m_amount = amount;
            pickable.m_respawns = respawns;
            return pickable.gameObject;
        }

        void Plant(string name, GameObject grown) =>
            Prefab(name, "piece", typeof(Plant)).GetComponent<Plant>().m_grownPrefabs = new[] { grown };

        GameObject wood = Item("Wood", "$item_wood", 50, 2f, 0);
        Item("Stone", "$item_stone", 50, 2f, 0);
        GameObject carrot = Item("Carrot", "$item_carrot", 50, 0.3f, 0);
        GameObject turnip = Item("Turnip", "$item_turnip", 50, 0.3f, 0);
        GameObject raspberry = Item("Raspberry", "$item_raspberries", 50, 0.1f, 0);
        GameObject flint = Item("Flint", "$item_flint", 30, 1f, 0);
        GameObject key = Item("DoorKey", "$item_doorkey", 1, 0.1f, 0);

        Plant("sapling_carrot", Crop("Pickable_Carrot", carrot, 1, false));
        Plant("sapling_turnip", Crop("Pickable_Turnip", turnip, 1, false));
        Crop("RaspberryBush", raspberry, 1, true);
        Prefab("Pickable_Flint", "piece", typeof(PickableItem)).GetComponent<PickableItem>().m_itemPrefab = flint.GetComponent<ItemDrop>();

        Prefab("wood_door", "piece", typeof(Door));
        Prefab("wood_gate", "piece", typeof(Door));
        Prefab("locked_door", "piece", typeof(Door)).GetComponent<Door>().m_keyItem = key.GetComponent<ItemDrop>();
        Prefab("portal_wood", "piece", typeof(TeleportWorld));
        Prefab("ward", "piece", typeof(PrivateArea));

        Container cart = Prefab("Cart", "vehicle", typeof(Vagon), typeof(Container)).GetComponent<Container>();
        cart.m_name = "$tool_cart";
        cart.m_width = 6;
        cart.m_height = 3;
        Container ship = Prefab("Boat", "vehicle", typeof(Ship), typeof(Container)).GetComponent<Container>();
        ship.m_name = "$ship_boat";
        ship.m_width = 2;
        ship.m_height = 2;

        Prefab("Raider", "character", typeof(Character), typeof(BaseAI));
        Prefab("Deer", "character", typeof(Character), typeof(AnimalAI)).GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;

        sceneObject.SetActive(true);
    }
}
