// Stand-in for UnityEngine (Unity engine core): Resources and TextAsset, loading from the Resources folder of the build output:
// a .json file is a ScriptableObject (a field of an asset type names that asset by its path), a .png a Texture2D or Sprite, an .mp4 a VideoClip, any text file a TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine.Video;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;
        private string m_Text;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            m_Text = text ?? string.Empty;
            m_Bytes = Encoding.UTF8.GetBytes(m_Text);
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes ?? Array.Empty<byte>();
        }

        public string text => m_Text ??= Encoding.UTF8.GetString(m_Bytes);

        public override string ToString() => text;
    }

    public static class Resources
    {
        private static readonly string[] TextExtensions = { ".txt", ".json", ".csv", ".tsv", ".xml", ".bytes", ".html", ".htm", ".yaml", ".yml", ".fnt", ".md" };

        // Assets loaded from files, by "path|type", so that loading twice gives the same object as in Unity.
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();

        internal static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        private static string Normalize(string path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            Type type = systemTypeInstance ?? typeof(Object);
            if (Registered.TryGetValue(path, out Object registered) && registered != null && type.IsInstanceOfType(registered))
            {
                return registered;
            }
            string basePath = Path.Combine(Root, path);
            string directory = Path.GetDirectoryName(basePath);
            if (directory == null || !Directory.Exists(directory))
            {
                return null;
            }
            string fileName = Path.GetFileName(basePath);
            // Files are read from a Resources folder beside the built program, not from assets
            // packed into the build as in Unity; when several files share the name, the first in
            // ordinal order that yields the asked type wins.
            foreach (string file in Directory.GetFiles(directory, fileName + ".*").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileNameWithoutExtension(file) != fileName)
                {
                    continue;
                }
                Object asset = LoadFile(file, path, type);
                if (asset != null)
                {
                    return asset;
                }
            }
            return null;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            Type type = systemTypeInstance ?? typeof(Object);
            List<Object> result = new List<Object>();
            HashSet<string> found = new HashSet<string>();
            foreach (KeyValuePair<string, Object> pair in Registered.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if ((path.Length == 0 || pair.Key == path || pair.Key.StartsWith(path + "/", StringComparison.Ordinal)) && pair.Value != null && type.IsInstanceOfType(pair.Value))
                {
                    result.Add(pair.Value);
                    found.Add(pair.Key);
                }
            }
            string directory = Path.Combine(Root, path);
            if (Directory.Exists(directory))
            {
                foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string relative = Path.GetRelativePath(Root, file).Replace('\\', '/');
                    string assetPath = relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
                    if (found.Contains(assetPath))
                    {
                        continue;
                    }
                    Object asset = LoadFile(file, assetPath, type);
                    if (asset != null)
                    {
                        result.Add(asset);
                    }
                }
            }
            else if (result.Count == 0)
            {
                Object single = Load(path, type);
                if (single != null)
                {
                    result.Add(single);
                }
            }
            return result.ToArray();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            // Nothing is freed from memory here, whereas Unity unloads the asset's data; the asset
            // only leaves the cache, so a later Load reads the file again into a new object.
            foreach (string key in Loaded.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList())
            {
                Loaded.Remove(key);
            }
        }

        // A .json file is a ScriptableObject when the type asked for is one, or when it names its type in "$type"; any text file is also a TextAsset.
        private static Object LoadFile(string file, string assetPath, Type type)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            // Unity gives a .json file under Resources only as a TextAsset; here it becomes a
            // ScriptableObject whose fields JsonUtility fills from the file, cached so each path
            // and type gives one object.
            if (extension == ".json" && type != typeof(TextAsset))
            {
                string json = File.ReadAllText(file);
                Type assetType = typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract ? type : DeclaredType(json);
                if (assetType != null && typeof(ScriptableObject).IsAssignableFrom(assetType) && type.IsAssignableFrom(assetType))
                {
                    string key = assetPath + "|" + assetType.FullName;
                    if (Loaded.TryGetValue(key, out Object cached) && cached != null)
                    {
                        return cached;
                    }
                    ScriptableObject asset = ScriptableObject.CreateInstance(assetType);
                    JsonUtility.FromJsonOverwrite(json, asset);
                    asset.name = name;
                    Loaded[key] = asset;
                    return asset;
                }
            }
            if (extension == ".png" && (type.IsAssignableFrom(typeof(Texture2D)) || type == typeof(Sprite)))
            {
                // Any .png loads here as a Texture2D or as a Sprite over the whole image with a
                // centred pivot, unlike Unity, which returns a Sprite only when the texture was
                // imported as one.
                Type imageType = type == typeof(Sprite) ? type : typeof(Texture2D);
                string key = assetPath + "|" + imageType.FullName;
                if (Loaded.TryGetValue(key, out Object cached) && cached != null)
                {
                    return cached;
                }
                Object image;
                if (imageType == typeof(Sprite))
                {
                    Texture2D texture = (Texture2D)LoadFile(file, assetPath, typeof(Texture2D));
                    image = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
                else
                {
                    // Its size from the PNG header; the pixels are not decoded, as nothing is drawn.
                    byte[] png = File.ReadAllBytes(file);
                    image = new Texture2D((int)BigEndian(png, 16, 4), (int)BigEndian(png, 20, 4)) { name = name };
                }
                Loaded[key] = image;
                return image;
            }
            if (extension == ".mp4" && type.IsAssignableFrom(typeof(VideoClip)))
            {
                string key = assetPath + "|" + typeof(VideoClip).FullName;
                if (Loaded.TryGetValue(key, out Object cached) && cached != null)
                {
                    return cached;
                }
                // Its length from the movie header box ("mvhd": version, flags, two times, the time scale, the duration); no frame is decoded.
                byte[] video = File.ReadAllBytes(file);
                int box = Encoding.ASCII.GetString(video).IndexOf("mvhd", StringComparison.Ordinal) + 4;
                int wide = video[box] == 1 ? 8 : 4;
                int scale = box + 4 + 2 * wide;
                VideoClip clip = new VideoClip { name = name, length = BigEndian(video, scale + 4, wide) / (double)BigEndian(video, scale, 4) };
                Loaded[key] = clip;
                return clip;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)) && TextExtensions.Contains(extension))
            {
                string key = assetPath + "|" + typeof(TextAsset).FullName;
                if (Loaded.TryGetValue(key, out Object cached) && cached != null)
                {
                    return cached;
                }
                TextAsset asset = extension == ".bytes" ? new TextAsset(File.ReadAllBytes(file)) : new TextAsset(File.ReadAllText(file));
                asset.name = name;
                Loaded[key] = asset;
                return asset;
            }
            return null;
        }

        private static long BigEndian(byte[] bytes, int offset, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | bytes[offset + i];
            }
            return value;
        }

        private static Type DeclaredType(string json)
        {
            try
            {
                string typeName = (string)(JsonNode.Parse(json) as JsonObject)?["$type"];
                if (string.IsNullOrEmpty(typeName))
                {
                    return null;
                }
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = assembly.GetType(typeName, false);
                    if (t != null)
                    {
                        return t;
                    }
                }
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (System.Reflection.ReflectionTypeLoadException e)
                    {
                        types = e.Types.Where(t => t != null).ToArray();
                    }
                    Type match = types.FirstOrDefault(t => t.Name == typeName);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
            }
            return null;
        }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        // Makes an object created in code (a prefab, a sprite...) answer Resources.Load at this path.
        public static void RegisterAsset(string path, Object asset)
        {
            Resources.Registered[(path ?? string.Empty).Replace('\\', '/').Trim('/')] = asset;
        }
    }
}
