/*
 * Holds a gate's style settings: a colour converted to and from hex, a word of up to nine letters
 * turned into a rune sequence, and an item or piece chosen as an icon. The three hashed keys name
 * where those values are stored, and the lookup helpers turn stored values into meshes, sprites
 * and display names. Rune meshes and sprites are cached in static dictionaries for the whole
 * session, and an entry that Unity has destroyed is rebuilt on the next request. Search and
 * SpriteOf depend on ObjectDB and ZNetScene being loaded, and return empty or null results until
 * they are.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PortalHeimSG1
{
    /// <summary>A gate's style, kept on its ZDO: the chevrune colour, a word whose letters map onto the ring's real runes, and an icon from the game's items.</summary>
    internal static class GateStyle
    {
        /// <summary>
        /// The game's stable hash gives every peer the same integer key for the same string, unlike
        /// string.GetHashCode.
        /// </summary>
        public static readonly int KeyColor = StringExtensionMethods.GetStableHashCode("sg1_color");
        public static readonly int KeyRunes = StringExtensionMethods.GetStableHashCode("sg1_runes");
        public static readonly int KeyIcon = StringExtensionMethods.GetStableHashCode("sg1_icon");

        // The game has no lowercase or accented runes, so a word is A-Z only.
        private static readonly Dictionary<char, int> Letters = new Dictionary<char, int>
        {
            ['A'] = 3, ['B'] = 17, ['C'] = 5, ['D'] = 22, ['E'] = 18, ['F'] = 0, ['G'] = 6, ['H'] = 8, ['I'] = 10,
            ['J'] = 11, ['K'] = 5, ['L'] = 20, ['M'] = 19, ['N'] = 9, ['O'] = 23, ['P'] = 13, ['Q'] = 5, ['R'] = 4,
            ['S'] = 15, ['T'] = 16, ['U'] = 1, ['V'] = 7, ['W'] = 7, ['X'] = 14, ['Y'] = 12, ['Z'] = 14
        };

        /// <summary>
        /// Cached per glyph index, so gates that share a rune also share one mesh.
        /// </summary>
        private static readonly Dictionary<int, Mesh> RuneMeshes = new Dictionary<int, Mesh>();
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// The word is uppercased, any character missing from Letters is dropped, and at most nine
        /// letters are kept; for example "ab-c d!" becomes "ABCD", and null becomes "".
        /// </summary>
        public static string Clean(string word)
        {
            var sb = new System.Text.StringBuilder();
            var upper = (word ?? "").ToUpperInvariant();
            for (var i = 0; i < upper.Length; i++)
            {
                var c = upper[i];
                if (Letters.ContainsKey(c) && sb.Length < 9) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The default runes are cloned so the shared array is never changed, and then the word's
        /// letters overwrite its first slots. For "CAT" the result is 5, 3, 16 followed by the
        /// remaining defaults. Letters beyond the array's length are ignored.
        /// </summary>
        public static int[] RunesFor(string word)
        {
            word = Clean(word);
            var runes = (int[])GateBuilder.DefaultRunes.Clone();
            for (var i = 0; i < word.Length && i < runes.Length; i++) runes[i] = Letters[word[i]];
            return runes;
        }

        public static Mesh RuneMesh(int glyph)
        {
            // The cached != null test uses Unity's null check, so a destroyed mesh is rebuilt
            // rather than returned.
            if (RuneMeshes.TryGetValue(glyph, out var cached) && cached != null) return cached;
            var mesh = GateMeshes.Rune(glyph);
            // This flag keeps the cached mesh from being freed when Unity unloads unused assets
            // while the dictionary still holds it.
            mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            RuneMeshes[glyph] = mesh;
            return mesh;
        }

        public static bool TryParse(string hex, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(hex)) return false;
            // A missing '#' is added, so "ff0000" and "#ff0000" both parse as red.
            return ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out color);
        }

        /// <summary>
        /// Only RGB is written, so alpha is lost when the string is parsed back with TryParse.
        /// </summary>
        public static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

        /// <summary>Badge sprite for a prefab: inventory icon for items, building wheel icon for pieces.</summary>
        public static Sprite SpriteOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Only found sprites are cached, so a lookup that failed before the databases loaded
            // is tried again later.
            if (Sprites.TryGetValue(prefab, out var cached) && cached != null) return cached;

            Sprite sprite = null;
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                sprite = drop.m_itemData.m_shared.m_icons[0];
            if (sprite == null && ZNetScene.instance != null)
            {
                var piece = ZNetScene.instance.GetPrefab(prefab);
                var p = piece != null ? piece.GetComponent<Piece>() : null;
                if (p != null) sprite = p.m_icon;
            }
            if (sprite != null) Sprites[prefab] = sprite;
            return sprite;
        }

        public static string NameOf(string prefab)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            // A prefab that is not an item, such as a building piece, falls back to its own prefab
            // string.
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>Items whose name or prefab contains the query; capped so the list stays usable.</summary>
        public static List<(string prefab, string name)> Search(string query)
        {
            var result = new List<(string prefab, string name)>();
            query = (query ?? "").Trim();
            if (ObjectDB.instance == null) return result;

            // A short query shows the common basics.
            if (query.Length < 2)
            {
                // This list has no 40-entry cap and skips entries that have no sprite.
                foreach (var prefab in Common)
                    if (SpriteOf(prefab) != null) result.Add((prefab, NameOf(prefab)));
                return result;
            }

            foreach (var go in ObjectDB.instance.m_items)
            {
                // The check comes before each add, so the result never holds more than 40 entries.
                if (result.Count >= 40) break;
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0) continue;
                var name = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                if (name.IndexOf(query, System.StringComparison.CurrentCultureIgnoreCase) >= 0
                    || go.name.IndexOf(query, System.StringComparison.CurrentCultureIgnoreCase) >= 0)
                    result.Add((go.name, name));
            }
            return result;
        }

        private static readonly string[] Common =
        {
            "SurtlingCore", "Coins", "Hammer", "Torch", "Wood", "Stone", "Coal", "Iron", "Silver", "BlackMetal",
            "Flametal", "Honey", "TrophyDeer", "TrophyBoar", "TrophyTroll", "TrophyEikthyr", "TrophyTheElder",
            "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "Ruby", "Amber", "Cryptkey", "Wishbone",
            "Ymirremains", "Thunderstone"
        };

        public static void DrawSprite(Rect rect, Sprite sprite, Color tint)
        {
            if (sprite == null || sprite.texture == null) return;
            var tex = sprite.texture;
            var r = sprite.textureRect;
            var old = GUI.color;
            GUI.color = tint;
            // GUI drawing needs UV coordinates from 0 to 1, so the sprite's pixel rectangle inside
            // its atlas is divided by the texture size; for example, x 64 and width 32 on a
            // 256-pixel texture become 0.25 and 0.125.
            GUI.DrawTextureWithTexCoords(rect, tex,
                new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height));
            // Restoring the colour keeps the tint from affecting the GUI calls that follow.
            GUI.color = old;
        }
    }
}
