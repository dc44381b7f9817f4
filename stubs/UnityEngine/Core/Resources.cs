// Stand-in of UnityEngine.Resources: assets from the project's Resources/ folder; a TextAsset from a .json, .txt or .bytes file, a blank placeholder of any other asset type where a file of that name stands (a shader named by its file's Shader "Name" line, an audio clip sized by its WAV header), null where none does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed partial class Resources
    {
        static readonly string[] TextExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".yml", ".fnt" };
        static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".exr", ".hdr", ".tif", ".tiff", ".bmp", ".gif" };
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        static string root;

        /// <summary>
        /// The Resources folder: VALREREX_RESOURCES, else the first folder named Resources found
        /// walking up from the current directory, then from the application's directory.
        /// </summary>
        internal static string Root
        {
            get
            {
                if (root != null) return root;
                string configured = Environment.GetEnvironmentVariable("VALREREX_RESOURCES");
                if (!string.IsNullOrEmpty(configured)) return root = Path.GetFullPath(configured);
                foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    {
                        string candidate = Path.Combine(dir.FullName, "Resources");
                        if (Directory.Exists(candidate)) return root = candidate;
                    }
                return root = Path.Combine(Directory.GetCurrentDirectory(), "Resources");
            }
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        internal static Object Load(string path, Type type)
        {
            if (path == null) return null;
            path = path.Replace('\\', '/').Trim('/');
            lock (loaded)
            {
                if (loaded.TryGetValue((path, type), out var known) && known) return known;
                string file = FindFile(path, type);
                var asset = file == null ? null : Create(type, Path.GetFileName(path), file);
                if (asset != null) loaded[(path, type)] = asset;
                return asset;
            }
        }

        /// <summary>
        /// Every asset of type T in the folder at path and its subfolders.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            string folder = Path.Combine(Root, path);
            if (!Directory.Exists(folder)) return new T[0];
            var names = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.ChangeExtension(Path.GetRelativePath(Root, f), null).Replace('\\', '/'))
                .Distinct().OrderBy(n => n, StringComparer.Ordinal);
            var assets = new List<T>();
            foreach (var name in names)
                if (Load(name, typeof(T)) is T asset) assets.Add(asset);
            return assets.ToArray();
        }

        /// <summary>
        /// Drops the asset; a later Load reads the file again.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            lock (loaded)
                foreach (var key in loaded.Where(pair => ReferenceEquals(pair.Value, assetToUnload)).Select(pair => pair.Key).ToList())
                    loaded.Remove(key);
        }

        static string FindFile(string path, Type type)
        {
            string folder = Path.GetDirectoryName(Path.Combine(Root, path));
            string name = Path.GetFileName(path);
            if (!Directory.Exists(folder)) return null;
            bool text = type == typeof(TextAsset), image = typeof(Texture).IsAssignableFrom(type);
            foreach (var file in Directory.EnumerateFiles(folder, name + ".*").OrderBy(f => f, StringComparer.Ordinal))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (Path.GetFileNameWithoutExtension(file) != name || extension == ".meta") continue;
                bool isText = TextExtensions.Contains(extension), isImage = ImageExtensions.Contains(extension);
                if (text ? isText : image ? isImage : !isText) return file;
            }
            return null;
        }

        /// <summary>
        /// An importer of some file kind (a model format, say) may make the asset itself; left
        /// null, the placeholder rules below apply.
        /// </summary>
        static partial void Import(Type type, string name, string file, ref Object asset);

        static Object Create(Type type, string name, string file)
        {
            Object asset = null;
            Import(type, name, file, ref asset);
            if (asset != null) return asset;
            if (type == typeof(TextAsset)) asset = new TextAsset(File.ReadAllBytes(file));
            else if (type == typeof(GameObject)) asset = new GameObject(name, true);
            else if (typeof(Texture).IsAssignableFrom(type) && type.IsAssignableFrom(typeof(Texture2D)))
            {
                var (width, height) = PngSize(file);
                // What new Texture2D(width, height) makes: RGBA32 with mipmaps.
                asset = new Texture2D(width, height, TextureFormat.RGBA32, true);
            }
            // A material asset of a URP project that says nothing more is a Lit one.
            else if (type == typeof(Material)) asset = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // A shader is named by its file's Shader "Name" line, as Unity names it; else by its path.
            else if (type == typeof(Shader)) return Shader.Find(ShaderName(file) ?? name);
            else if (type == typeof(AudioClip) && WavFormat(file) is (int frames, int channels, int frequency))
                asset = AudioClip.Create(name, frames, channels, frequency, false);
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) asset = ScriptableObject.CreateInstance(type);
            else if (!type.IsAbstract && type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                asset = (Object)Activator.CreateInstance(type, true);
            else return null;
            if (asset != null) asset.name = name;
            return asset;
        }

        /// <summary>
        /// Width and height from a PNG's IHDR chunk; 1 by 1 for any other image.
        /// </summary>
        static (int, int) PngSize(string file)
        {
            var header = new byte[24];
            using (var stream = File.OpenRead(file))
                if (stream.Read(header, 0, 24) < 24) return (1, 1);
            if (header[0] != 0x89 || header[1] != (byte)'P' || header[2] != (byte)'N' || header[3] != (byte)'G') return (1, 1);
            int Read(int at) => header[at] << 24 | header[at + 1] << 16 | header[at + 2] << 8 | header[at + 3];
            return (Read(16), Read(20));
        }

        static string ShaderName(string file)
        {
            var match = Regex.Match(File.ReadAllText(file), "^\\s*Shader\\s+\"([^\"]+)\"", RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Sample frames, channels and rate from a PCM WAV's fmt and data chunks; null for any
        /// other file.
        /// </summary>
        static (int, int, int)? WavFormat(string file)
        {
            var bytes = File.ReadAllBytes(file);
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
                || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;
            int channels = 0, frequency = 0, blockAlign = 0;
            for (int at = 12; at + 8 <= bytes.Length; )
            {
                string id = Encoding.ASCII.GetString(bytes, at, 4);
                int size = BitConverter.ToInt32(bytes, at + 4);
                if (size < 0) return null;
                if (id == "fmt " && size >= 16)
                {
                    channels = BitConverter.ToInt16(bytes, at + 10);
                    frequency = BitConverter.ToInt32(bytes, at + 12);
                    blockAlign = BitConverter.ToInt16(bytes, at + 20);
                }
                else if (id == "data" && blockAlign > 0 && channels > 0 && frequency > 0 && size >= blockAlign)
                    return (size / blockAlign, channels, frequency);
                at += 8 + size + (size & 1);
            }
            return null;
        }

        internal static void Reset()
        {
            lock (loaded) loaded.Clear();
            root = null;
        }
    }
}
