// Stand-in for UnityEngine.AssetBundle: reads a placeholder bundle, a JSON file of named assets, prefab GameObjects with their components, fields and children, and references by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// A file that exists but holds malformed JSON, an unknown type or an unknown field throws
        /// here, while Unity's LoadFromFile returns null and logs an error for a bundle it cannot
        /// load.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var named = new Dictionary<string, Object>();
            var fields = new List<(object target, JsonElement values)>();
            foreach (JsonElement entry in document.RootElement.GetProperty("assets").EnumerateArray())
            {
                Object asset = entry.GetProperty("type").GetString() == "GameObject"
                    ? Build(entry, null, named, fields)
                    : Create(entry, named, fields);
                bundle.assets[asset.name] = asset;
            }
            // fields are set once every object exists, so references may point forward
            foreach ((object target, JsonElement values) in fields)
            {
                foreach (JsonProperty p in values.EnumerateObject())
                {
                    FieldInfo f = target.GetType().GetField(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidDataException(bundle.name + ": no field " + p.Name + " on " + target.GetType());
                    f.SetValue(target, Value(p.Value, f.FieldType, named));
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return assets.TryGetValue(name, out Object asset) ? asset as T : null;
        }

        private static Object Create(JsonElement entry, Dictionary<string, Object> named, List<(object, JsonElement)> fields)
        {
            var asset = (Object)Activator.CreateInstance(FindType(entry.GetProperty("type").GetString()), true);
            asset.name = entry.GetProperty("name").GetString();
            named[asset.name] = asset;
            if (entry.TryGetProperty("fields", out JsonElement values)) fields.Add((asset, values));
            return asset;
        }

        private static GameObject Build(JsonElement entry, Transform parent, Dictionary<string, Object> named, List<(object, JsonElement)> fields)
        {
            var g = new GameObject(entry.GetProperty("name").GetString(), false);
            named[g.name] = g;
            if (entry.TryGetProperty("tag", out JsonElement tag)) g.tag = tag.GetString();
            if (entry.TryGetProperty("layer", out JsonElement layer)) g.layer = layer.GetInt32();
            if (parent != null) g.transform.SetParent(parent, false);
            if (entry.TryGetProperty("position", out JsonElement position)) g.transform.localPosition = (Vector3)Value(position, typeof(Vector3), named);
            if (entry.TryGetProperty("components", out JsonElement components))
            {
                foreach (JsonElement c in components.EnumerateArray())
                {
                    Component component = g.AddComponent(FindType(c.GetProperty("type").GetString()));
                    if (c.TryGetProperty("fields", out JsonElement values)) fields.Add((component, values));
                }
            }
            if (entry.TryGetProperty("children", out JsonElement children))
            {
                foreach (JsonElement child in children.EnumerateArray()) Build(child, g.transform, named, fields);
            }
            return g;
        }

        private static object Value(JsonElement json, Type type, Dictionary<string, Object> named)
        {
            if (type == typeof(Vector3)) return new Vector3(json[0].GetSingle(), json[1].GetSingle(), json[2].GetSingle());
            if (type.IsEnum) return Enum.Parse(type, json.GetString());
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(type.GetElementType(), json.GetArrayLength());
                for (int i = 0; i < array.Length; i++) array.SetValue(Value(json[i], type.GetElementType(), named), i);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                // a name: the asset or GameObject so named, or that GameObject's component of the field's type
                Object found = named[json.GetString()];
                return found is GameObject g && type != typeof(GameObject) ? g.components.Find(type.IsInstanceOfType) : found;
            }
            return json.Deserialize(type);
        }

        private static Type FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName);
                if (type != null) return type;
            }
            throw new TypeLoadException("No type " + fullName);
        }
    }
}
