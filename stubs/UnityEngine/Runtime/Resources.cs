// Stands in for part of the Unity engine: Resources.Load, which finds Resources/<path>.<ext> beside the
// loaded assemblies (the build output) and makes the asset that the file's ending names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<Type, Loader> Loaders = new Dictionary<Type, Loader>();
        private static readonly Dictionary<(Type, string), Object> Loaded = new Dictionary<(Type, string), Object>();

        // File endings of asset types whose loader lives with the type (an internal static Load(string path)).
        private static readonly Dictionary<string, string[]> ConventionalExtensions = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["UnityEngine.UIElements.VisualTreeAsset"] = new[] { ".uxml" },
            ["UnityEngine.UIElements.ThemeStyleSheet"] = new[] { ".tss" },
            ["UnityEngine.UIElements.StyleSheet"] = new[] { ".uss" },
        };

        static Resources()
        {
            RegisterLoader(typeof(TextAsset), new[] { ".json", ".txt", ".bytes", ".csv", ".xml", ".yaml", ".md", ".html", ".htm" }, TextAsset.LoadFile);
            RegisterLoader(typeof(Texture2D), new[] { ".png", ".jpg", ".jpeg" }, LoadTexture);
            // The font file's contents are never read. The Font only gets the file's name, whereas
            // Unity builds the font from the file's data.
            RegisterLoader(typeof(Font), new[] { ".ttf", ".otf" }, path => new Font { name = Path.GetFileNameWithoutExtension(path) });
        }

        // Lets another part of the stand-in say how files of the given endings become assets of a type.
        internal static void RegisterLoader(Type type, string[] extensions, Func<string, Object> load)
        {
            lock (Gate)
            {
                Loaders[type] = new Loader(extensions, load);
            }
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path) || systemTypeInstance == null)
            {
                return null;
            }
            path = path.Replace('\\', '/').TrimStart('/');
            lock (Gate)
            {
                if (Loaded.TryGetValue((systemTypeInstance, path), out Object cached) && cached)
                {
                    return cached;
                }
                Loader loader = FindLoader(systemTypeInstance);
                if (loader == null)
                {
                    return null;
                }
                foreach (string directory in SearchDirectories())
                {
                    foreach (string extension in loader.Extensions)
                    {
                        string file = Path.Combine(directory, "Resources", path + extension);
                        if (!File.Exists(file))
                        {
                            continue;
                        }
                        Object asset = loader.Load(file);
                        if (asset == null)
                        {
                            continue;
                        }
                        if (string.IsNullOrEmpty(asset.name))
                        {
                            asset.name = Path.GetFileNameWithoutExtension(file);
                        }
                        Loaded[(systemTypeInstance, path)] = asset;
                        return asset;
                    }
                }
                return null;
            }
        }

        private static Loader FindLoader(Type type)
        {
            if (Loaders.TryGetValue(type, out Loader loader))
            {
                return loader;
            }
            if (!ConventionalExtensions.TryGetValue(type.FullName ?? string.Empty, out string[] extensions))
            {
                return null;
            }
            MethodInfo method = null;
            for (Type current = type; current != null && method == null; current = current.BaseType)
            {
                method = current.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == "Load" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            }
            if (method == null)
            {
                return null;
            }
            if (method.IsGenericMethodDefinition)
            {
                method = method.MakeGenericMethod(type);
            }
            MethodInfo load = method;
            loader = new Loader(extensions, file => load.Invoke(null, new object[] { file }) as Object);
            Loaders[type] = loader;
            return loader;
        }

        private static IEnumerable<string> SearchDirectories()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var directories = new List<string>();
            Add(AppContext.BaseDirectory);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                string location;
                try
                {
                    location = assembly.Location;
                }
                catch (NotSupportedException)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(location))
                {
                    Add(Path.GetDirectoryName(location));
                }
            }
            return directories;

            void Add(string directory)
            {
                if (string.IsNullOrEmpty(directory))
                {
                    return;
                }
                string full = Path.GetFullPath(directory);
                if (seen.Add(full))
                {
                    directories.Add(full);
                }
            }
        }

        private static Object LoadTexture(string path)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                return null;
            }
            return texture;
        }

        private sealed class Loader
        {
            public Loader(string[] extensions, Func<string, Object> load)
            {
                Extensions = extensions;
                Load = load;
            }

            public string[] Extensions { get; }

            public Func<string, Object> Load { get; }
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        public TextAsset()
            : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            _bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        private TextAsset(byte[] bytes)
        {
            _bytes = bytes;
        }

        public string text
        {
            get
            {
                // A leading UTF-8 byte order mark is not part of the text.
                int offset = _bytes.Length >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF ? 3 : 0;
                return System.Text.Encoding.UTF8.GetString(_bytes, offset, _bytes.Length - offset);
            }
        }

        public override string ToString()
        {
            return text;
        }

        internal static Object LoadFile(string path)
        {
            return new TextAsset(File.ReadAllBytes(path)) { name = Path.GetFileNameWithoutExtension(path) };
        }
    }
}
