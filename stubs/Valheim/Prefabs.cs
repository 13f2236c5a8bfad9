// Stand-in for the game's prefabs, made in code with just the parts the plugin looks at: the wooden and the
// stone portal, the workbench and the cart (for ZNetScene), and a few items with icons and names (for
// ObjectDB), the hammer's build table among them. Kept under an inactive holder, so they never wake.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Prefabs
    {
        private static GameObject _holder;
        private static readonly List<GameObject> PieceList = new List<GameObject>();
        private static readonly List<GameObject> ItemList = new List<GameObject>();

        public static List<GameObject> Pieces(Transform owner) { Ensure(); return PieceList; }
        public static List<GameObject> Items(Transform owner) { Ensure(); return ItemList; }

        private static void Ensure()
        {
            if (_holder != null) return;
            PieceList.Clear();
            ItemList.Clear();
            _holder = new GameObject("StandIn_Prefabs");
            _holder.SetActive(false);

            GameObject Item(string prefab, string token, bool teleportable = true)
            {
                GameObject go = Under(prefab);
                ItemDrop drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = token;
                drop.m_itemData.m_shared.m_teleportable = teleportable;
                drop.m_itemData.m_shared.m_icons = new[] { Icon("icon_" + prefab) };
                drop.m_itemData.m_dropPrefab = go;
                ItemList.Add(go);
                return go;
            }
            Item("Wood", "$item_wood");
            Item("FineWood", "$item_finewood");
            Item("Stone", "$item_stone");
            Item("SurtlingCore", "$item_surtlingcore");
            Item("GreydwarfEye", "$item_greydwarfeye");
            Item("CopperOre", "$item_copperore", teleportable: false);
            Item("Coins", "$item_coins");
            Item("Torch", "$item_torch");
            Item("TrophyDeer", "$item_trophy_deer");

            GameObject portalWood = Portal("portal_wood", "$piece_portal", ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2));
            GameObject portalStone = Portal("portal_stone", "$piece_portal_stone", ("Stone", 30), ("SurtlingCore", 4));
            GameObject bench = Piece(Under("piece_workbench"), "$piece_workbench", ("Wood", 10));
            bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            bench.AddComponent<BoxCollider>();
            Model(bench, "model");

            GameObject cart = Piece(Under("Cart"), "$tool_cart", ("Wood", 20));
            cart.AddComponent<Rigidbody>();
            Vagon vagon = cart.AddComponent<Vagon>();
            vagon.m_attachPoint = Child(cart, "AttachPoint", new Vector3(0f, 0.8f, 1.8f)).transform;
            Model(cart, "model");
            PieceList.AddRange(new[] { portalWood, portalStone, bench, cart });

            GameObject hammer = Item("Hammer", "$item_hammer");
            var table = Under("_HammerPieceTable").AddComponent<PieceTable>();
            table.m_pieces.AddRange(new[] { portalWood, bench, cart });
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        }

        private static GameObject Under(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        private static MeshRenderer Model(GameObject parent, string name)
        {
            GameObject go = Child(parent, name, Vector3.zero);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = parent.name + "_mat" };
            return renderer;
        }

        private static Sprite Icon(string name) =>
            Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));

        private static GameObject Piece(GameObject go, string token, params (string item, int amount)[] cost)
        {
            go.AddComponent<ZNetView>();
            global::Piece piece = go.AddComponent<global::Piece>();
            piece.m_name = token;
            piece.m_icon = Icon("icon_" + go.name);
            var resources = new List<global::Piece.Requirement>();
            foreach (var (item, amount) in cost)
                resources.Add(new global::Piece.Requirement { m_resItem = ItemList.Find(i => i.name == item).GetComponent<ItemDrop>(), m_amount = amount });
            piece.m_resources = resources.ToArray();
            return go;
        }

        // A portal: the frame (LOD'd renderers), a solid collider, the proximity point and the target effect
        // (particles and the hum's AudioSource).
        private static GameObject Portal(string name, string token, params (string, int)[] cost)
        {
            GameObject go = Piece(Under(name), token, cost);
            go.layer = 10;
            go.AddComponent<BoxCollider>();
            go.AddComponent<LODGroup>();
            TeleportWorld portal = go.AddComponent<TeleportWorld>();
            GameObject frame = Child(go, "New", Vector3.zero);
            portal.m_model = Model(frame, "model");
            Model(frame, "frame_top");
            Model(frame, "frame_sides");
            portal.m_proximityRoot = Child(go, "proximity", new Vector3(0f, 1f, 0f)).transform;
            GameObject effect = Child(go, "_target_found", new Vector3(0f, 1.5f, 0f));
            portal.m_target_found = effect.AddComponent<EffectFade>();
            effect.AddComponent<AudioSource>().clip = new AudioClip { name = "portal_hum", length = 4f };
            Child(effect, "Particle System", Vector3.zero).AddComponent<ParticleSystemRenderer>();
            Child(effect, "suck particles", Vector3.zero).AddComponent<ParticleSystemRenderer>();
            return go;
        }
    }
}
