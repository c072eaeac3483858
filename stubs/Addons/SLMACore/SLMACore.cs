// Stand-in for the SLMACore add-on: its plug-in and SLMABundleMod, which holds a mod's asset
// bundles and files the items and projectiles of a loaded bundle in the game's content database.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace FhpSLib.BundleModCore
{
    [BepInPlugin("org.bepinex.plugins.SLMAcore", "SLMACore", "1.0.0")]
    public class SLMACorePlugin : BaseUnityPlugin { }

    /// <summary>A mod's asset bundles by GUID.</summary>
    public class SLMABundleMod
    {
        private readonly Dictionary<string, AssetBundle> m_bundles = new Dictionary<string, AssetBundle>();

        public void AddAssetBundle(string guid, AssetBundle bundle) { m_bundles[guid] = bundle; }

        public AssetBundle GetAssetBundle(string guid)
        {
            AssetBundle bundle;
            return m_bundles.TryGetValue(guid, out bundle) ? bundle : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadAssetBundle(string guid)
        {
            AssetBundle bundle = GetAssetBundle(guid);
            if (bundle == null) return;
            LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            foreach (GameObject go in bundle.LoadAllAssets<GameObject>())
            {
                if (go.GetComponent<CharacterItem>() != null || go.GetComponent<ProjectileEntity>() != null) db.AddItem(go);
            }
        }
    }
}
