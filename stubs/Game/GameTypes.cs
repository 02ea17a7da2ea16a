// Stand-in for the game's own types (global namespace, as the game has them): the player, item
// stacks, chests and wards, with only what the plug-in, the mod stand-ins and the host use.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Container : MonoBehaviour
{
    public readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
}

// A ward: within its radius, only the players it permits may open what stands there.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_localPlayerPermitted;

    public static bool CheckAccess(Vector3 point)
    {
        return FindObjectsOfType<PrivateArea>().All(ward => ward.m_localPlayerPermitted
            || Vector3.Distance(ward.transform.position, point) > ward.m_radius);
    }
}
