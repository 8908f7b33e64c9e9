using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux.Host
{
    /// <summary>
    /// Builds a scene in code as a prefab holds it: first the named objects of a tree of nodes,
    /// then every public field still unset. A field of an engine type gets the node of that name
    /// or a new child named after it; an array gets the length the code indexes (Lengths), its
    /// elements named by index under a child named after the field; a field of a project
    /// component type points at the one instance in the scene; the project's assets go to their
    /// fields; nested [Serializable] classes are filled the same way (a `root` field is their own
    /// object). Graphics take no raycasts, but a Button's image.
    /// </summary>
    public sealed class SceneBuilder
    {
        /// <summary>Array lengths the code indexes, by field name or Type.field.</summary>
        static readonly Dictionary<string, int> Lengths = new Dictionary<string, int>
        {
            ["chestSlots"] = 4, ["deckSlots"] = 5, ["collectionCards"] = DuelCatalog.MissileCount, ["bonusChoices"] = 3, ["weaponSlots"] = 5,
            ["healthText"] = 2, ["healthFill"] = 2, ["closeButtons"] = 6, ["profileChoices"] = 2, ["difficultyChoices"] = 3,
            ["equipChoices"] = 5, ["guideTabs"] = 5, ["wallets"] = 2, ["profileSummaries"] = 2, ["detailStats"] = 4,
            ["equipSlots"] = 5, ["profileCards"] = 2, ["difficultyCards"] = 3, ["avatarChoices"] = 4, ["avatarIcons"] = 4,
            ["rewardCards"] = 6, ["collectionLevels"] = DuelCatalog.MissileCount, ["statBars"] = 4, ["colours"] = 4, ["variants"] = 4,
            ["castleStats"] = 3, ["previous"] = 3, ["next"] = 3, ["values"] = 3, ["arenaArt"] = 4, ["arenaSelection"] = 4,
            ["arenaLocks"] = 4, ["deck"] = 5, ["collection"] = DuelCatalog.MissileCount, ["reels"] = 3, ["symbols"] = 5, ["rows"] = 3,
            ["cannons"] = 2, ["cannonMuzzles"] = 2, ["aimDots"] = 12, ["trailDots"] = 10, ["terrain"] = 4,
            ["mapBackgrounds"] = 1, ["projectileViews"] = 16, ["explosionViews"] = 16, ["miniTerrain"] = 4,
            ["miniProjectiles"] = 16, ["trail"] = 24, ["blasts"] = 16
        };
        readonly Dictionary<string, GameObject> nodes = new Dictionary<string, GameObject>();
        readonly HashSet<GameObject> placed = new HashSet<GameObject>();
        readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        readonly List<ScriptableObject> assets = new List<ScriptableObject>();
        readonly Vector2 reference;

        public SceneBuilder(GameObject root, Vector2 reference)
        {
            nodes[root.name] = root;
            this.reference = reference;
        }

        public GameObject Node(string name) => nodes[name];

        /// <summary>
        /// Lines "parent: child child…", each child "name[@x,y,w,h][=key,key]": a rect placed from
        /// the top-left in the root's layout size (else it fills its parent), and the other field
        /// names (or Type.field, or Type for all its new children) the node serves.
        /// </summary>
        public void Nodes(string tree)
        {
            foreach (string line in tree.Split('\n').Where(l => l.Contains(':')))
            {
                Transform parent = nodes[line.Split(':')[0].Trim()].transform;
                foreach (string item in line.Split(':')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] keys = item.Split('='), place = keys[0].Split('@');
                    GameObject go = Child(place[0], parent);
                    if (place.Length > 1)
                    {
                        float[] r = place[1].Split(',').Select(float.Parse).ToArray();
                        DuelResponsiveRect.Place(go.transform, r[0], r[1], r[2], r[3], reference);
                        placed.Add(go);
                    }
                    else DuelResponsiveRect.Fill((RectTransform)go.transform);
                    nodes[place[0]] = go;
                    if (keys.Length > 1) foreach (string key in keys[1].Split(',')) nodes[key] = go;
                }
            }
        }

        public void Assets(params ScriptableObject[] list) => assets.AddRange(list);

        public T Add<T>(GameObject go) where T : MonoBehaviour
        {
            T component = go.AddComponent<T>();
            behaviours.Add(component);
            return component;
        }

        /// <summary>
        /// Fills the scene's components, in the order they were added; a node keyed by a
        /// component's type name holds the new children of that component.
        /// </summary>
        public void FillAll()
        {
            foreach (MonoBehaviour b in behaviours.ToArray()) Fill(b, (Find(nodes, b.GetType().Name, "") ?? b.gameObject).transform, true);
        }

        public void Fill(object target, Transform owner, bool top = false)
        {
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = field.GetValue(target);
                if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || (value is Array array ? array.Length > 0 : !Unset(value))) continue;
                string key = field.DeclaringType.Name + "." + field.Name;
                object made = Make(field.FieldType, field.Name, owner, top ? Find(nodes, key, field.Name) : null, Find(Lengths, key, field.Name));
                if (made != null) field.SetValue(target, made);
            }
        }

        static T Find<T>(Dictionary<string, T> table, string key, string name) =>
            table.TryGetValue(key, out T found) || table.TryGetValue(name, out found) ? found : default;

        static bool Unset(object value) => value == null || (value is UnityEngine.Object o && !o);

        object Make(Type type, string name, Transform parent, GameObject node, int length)
        {
            if (!type.IsArray) return One(type, name, parent, node);
            if (length == 0) return null;
            Transform container = (node ?? Child(name, parent)).transform;
            Array array = Array.CreateInstance(type.GetElementType(), length);
            for (int i = 0; i < length; i++) array.SetValue(One(type.GetElementType(), i.ToString(), container, null, true), i);
            return array;
        }

        object One(Type type, string name, Transform parent, GameObject node, bool element = false)
        {
            if (type == typeof(Sprite)) return PlaceholderArt.Sprite(16, 16, Color.white, name);
            if (typeof(Texture).IsAssignableFrom(type)) return PlaceholderArt.Texture(16, 16, Color.white, name);
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return assets.FirstOrDefault(type.IsInstanceOfType);
            bool project = type.Namespace == typeof(DuelGameController).Namespace;
            bool widget = typeof(Graphic).IsAssignableFrom(type) || typeof(Selectable).IsAssignableFrom(type);
            if (project && typeof(MonoBehaviour).IsAssignableFrom(type) && !element && !widget) return behaviours.FirstOrDefault(type.IsInstanceOfType);
            if (type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type) && !(project && type.IsClass && type.IsDefined(typeof(SerializableAttribute)))) return null;
            GameObject go = node ?? Child(name, parent);
            if (type == typeof(GameObject))
            {
                // Panels are drawn as the game's framed surfaces.
                if ((name.EndsWith("panel", StringComparison.OrdinalIgnoreCase) || name.EndsWith("Dialog")) && !go.GetComponent<Graphic>()) go.AddComponent<DuelCastleSurface>().raycastTarget = false;
                return go;
            }
            if (!typeof(Component).IsAssignableFrom(type))
            {
                object nested = Activator.CreateInstance(type);
                FieldInfo root = type.GetField("root");
                if (root != null) root.SetValue(nested, go);
                Fill(nested, go.transform);
                return nested;
            }
            if (node && !placed.Contains(node) && widget)
            {
                // A node used as a widget keeps a widget's size instead of filling its parent.
                var rect = (RectTransform)go.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
                rect.sizeDelta = new Vector2(160, 48);
            }
            return Component(go, type);
        }

        Component Component(GameObject go, Type type)
        {
            // A bare rect is drawn as a plain image, as the views the code positions are.
            if (type == typeof(RectTransform)) { Graphic(go, typeof(Image), false); return go.transform; }
            Component found = go.GetComponent(type);
            if (found) return found;
            if (typeof(Selectable).IsAssignableFrom(type)) Graphic(go, typeof(Image), true);
            if (typeof(Graphic).IsAssignableFrom(type)) return Graphic(go, type, false);
            Component added = go.AddComponent(type);
            if (added is InputField field) field.placeholder = Graphic(Child("placeholder", go.transform), typeof(Text), false);
            if (added.GetType().Namespace == typeof(DuelGameController).Namespace) Fill(added, go.transform);
            return added;
        }

        static Graphic Graphic(GameObject go, Type type, bool raycast)
        {
            Graphic graphic = go.GetComponent<Graphic>();
            if (graphic) return graphic;
            graphic = (Graphic)go.AddComponent(type);
            graphic.raycastTarget = raycast;
            return graphic;
        }

        public static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}
