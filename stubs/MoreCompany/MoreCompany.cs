// Stand-in for the MoreCompany mod (more players a lobby, cosmetics on the players' rigs); the
// mod is not available here. Loaded only when the host starts with --mods.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MoreCompany
{
    [BepInPlugin("me.swipez.melonloader.morecompany", "MoreCompany", "1.0.0")]
    public class MainClass : BaseUnityPlugin
    {
        public static int minPlayerCount = 4;
        public static int newPlayerCount = 32;
        public static ConfigEntry<int> playerCount;

        void Awake()
        {
            playerCount = Config.Bind("General", "Player Count", 32, "How many players a lobby takes.");
            newPlayerCount = Mathf.Max(minPlayerCount, playerCount.Value);
            Logger.LogInfo($"MoreCompany loaded: {newPlayerCount} players");
        }
    }
}

namespace MoreCompany.Cosmetics
{
    /// <summary>One cosmetic worn on a rig.</summary>
    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId;
    }

    /// <summary>Sits on a player's rig (metarig) and spawns the cosmetics it wears.</summary>
    public class CosmeticApplication : MonoBehaviour
    {
        public List<string> spawnedCosmeticsIds = new List<string>();
        public List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();

        public void ApplyCosmetic(string cosmeticId, bool startEnabled)
        {
            if (string.IsNullOrEmpty(cosmeticId) || spawnedCosmeticsIds.Contains(cosmeticId)) return;
            var go = new GameObject("Cosmetic " + cosmeticId);
            var instance = go.AddComponent<CosmeticInstance>();
            instance.cosmeticId = cosmeticId;
            go.transform.SetParent(Anchor(), false);
            go.SetActive(startEnabled);
            spawnedCosmeticsIds.Add(cosmeticId);
            spawnedCosmetics.Add(instance);
        }

        /// <summary>Puts every cosmetic back on the head bone, at its origin and natural size.</summary>
        public void RefreshAllCosmeticPositions()
        {
            foreach (var c in spawnedCosmetics)
            {
                if (c == null) continue;
                c.transform.SetParent(Anchor(), false);
                c.transform.localPosition = Vector3.zero;
                c.transform.localScale = Vector3.one;
            }
        }

        public void ClearCosmetics()
        {
            foreach (var c in spawnedCosmetics)
                if (c != null) Destroy(c.gameObject);
            spawnedCosmetics.Clear();
            spawnedCosmeticsIds.Clear();
        }

        Transform Anchor()
        {
            var head = transform.Find("spine/spine.001/spine.002/spine.003/spine.004");
            return head != null ? head : transform;
        }
    }
}
