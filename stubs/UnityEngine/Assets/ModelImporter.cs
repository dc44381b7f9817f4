// Stand-in of Unity's model import (no public Unity counterpart; reached through UnityEngine.Resources): an OBJ or glTF file under Resources/ loads as its Mesh, or as a model whose hierarchy carries its meshes, bones, legacy clips and scripts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public sealed partial class Resources
    {
        /// <summary>
        /// A model file loads as a GameObject (the model) or as a Mesh (its first mesh).
        /// </summary>
        static partial void Import(Type type, string name, string file, ref Object asset)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension != ".obj" && extension != ".gltf") return;
            if (type == typeof(GameObject))
            {
                var model = new GameObject(name, true);
                ModelImporter.Fill(model, file);
                asset = model;
            }
            else if (type == typeof(Mesh)) asset = ModelImporter.ReadMesh(file, name);
        }
    }

    internal static class ModelImporter
    {

        /// <summary>
        /// The model's (first) mesh.
        /// </summary>
        internal static Mesh ReadMesh(string file, string name)
        {
            if (!file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) return ReadObj(file, name);
            var model = new GameObject(name, true);
            Fill(model, file);
            var filter = model.GetComponentInChildren<MeshFilter>();
            return filter ? filter.sharedMesh : model.GetComponentInChildren<SkinnedMeshRenderer>()?.sharedMesh;
        }

        /// <summary>
        /// Builds a loaded model under its root, as Unity imports one: an OBJ gives the root a
        /// MeshFilter and a MeshRenderer; a glTF gives its nodes as the hierarchy (a scene of one
        /// root node becomes the model's root), meshes as MeshFilter and MeshRenderer or, with a
        /// skin, a SkinnedMeshRenderer over the joints, and animations as legacy clips on the
        /// root's Animation.
        /// </summary>
        /// <summary>
        /// What an imported mesh draws with when its file names no material, as Unity's importers
        /// give one: a plain URP Lit material.
        /// </summary>
        static Material defaultMaterial;
        static Material DefaultMaterial => defaultMaterial ? defaultMaterial : defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        internal static void Fill(GameObject model, string file)
        {
            if (!file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
            {
                model.AddComponent<MeshFilter>().sharedMesh = ReadObj(file, model.name);
                model.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
                return;
            }
            new Gltf(file).Build(model);
        }

        /// <summary>
        /// Reads the positions (v) and faces (f, each fanned into triangles) of an OBJ file; other
        /// lines are skipped. Indices are 1-based, negative ones count back from the last
        /// position, as the format says.
        /// </summary>
        static Mesh ReadObj(string file, string name)
        {
            var points = new List<Vector3>();
            var triangles = new List<int>();
            foreach (string line in File.ReadLines(file))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "v")
                    points.Add(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                else if (parts[0] == "f")
                {
                    var corners = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        int index = int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture);
                        corners[i - 1] = index > 0 ? index - 1 : points.Count + index;
                    }
                    for (int i = 2; i < corners.Length; i++) triangles.AddRange(new[] { corners[0], corners[i - 1], corners[i] });
                }
            }
            return Finish(name, points, triangles);
        }

        static Mesh Finish(string name, List<Vector3> points, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(points);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// One glTF 2.0 file (JSON, buffers as data URIs or files beside it). glTF is right-handed
        /// and Unity left-handed: x is mirrored, so positions negate x, rotations negate y and z,
        /// and triangles reverse their winding.
        /// </summary>
        sealed class Gltf
        {
            readonly JsonElement root;
            readonly List<byte[]> buffers = new List<byte[]>();
            Transform[] nodes;

            public Gltf(string file)
            {
                root = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                foreach (var buffer in List("buffers"))
                {
                    string uri = buffer.GetProperty("uri").GetString();
                    int comma = uri.IndexOf(',');
                    buffers.Add(uri.StartsWith("data:", StringComparison.Ordinal)
                        ? Convert.FromBase64String(uri.Substring(comma + 1))
                        : File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(file), Uri.UnescapeDataString(uri))));
                }
            }

            IEnumerable<JsonElement> List(string name, JsonElement? from = null)
            {
                var owner = from ?? root;
                return owner.TryGetProperty(name, out var items) ? items.EnumerateArray() : Enumerable.Empty<JsonElement>();
            }

            static int Int(JsonElement e, string name, int fallback = -1) => e.TryGetProperty(name, out var v) ? v.GetInt32() : fallback;

            public void Build(GameObject model)
            {
                var all = List("nodes").ToArray();
                int scene = Int(root, "scene", 0);
                var tops = List("scenes").Skip(scene).Take(1).SelectMany(s => List("nodes", s)).Select(n => n.GetInt32()).ToArray();
                nodes = new Transform[all.Length];
                for (int i = 0; i < all.Length; i++)
                {
                    string name = all[i].TryGetProperty("name", out var n) ? n.GetString() : "Node " + i;
                    nodes[i] = tops.Length == 1 && tops[0] == i ? model.transform : new GameObject(name, true).transform;
                    if (all[i].TryGetProperty("translation", out var t)) nodes[i].localPosition = Point(Floats(t), 0);
                    if (all[i].TryGetProperty("rotation", out var r))
                    {
                        var q = Floats(r);
                        nodes[i].localRotation = new Quaternion(q[0], -q[1], -q[2], q[3]);
                    }
                    if (all[i].TryGetProperty("scale", out var s)) nodes[i].localScale = new Vector3(Floats(s)[0], Floats(s)[1], Floats(s)[2]);
                }
                for (int i = 0; i < all.Length; i++)
                    foreach (var child in List("children", all[i])) nodes[child.GetInt32()].SetParent(nodes[i], false);
                foreach (int top in tops) if (nodes[top] != model.transform) nodes[top].SetParent(model.transform, false);
                var meshes = List("meshes").ToArray();
                var skins = List("skins").ToArray();
                for (int i = 0; i < all.Length; i++)
                {
                    int meshIndex = Int(all[i], "mesh"), skinIndex = Int(all[i], "skin");
                    if (meshIndex < 0) continue;
                    string meshName = meshes[meshIndex].TryGetProperty("name", out var mn) ? mn.GetString() : nodes[i].name;
                    Mesh mesh = ReadMesh(meshes[meshIndex], meshName);
                    var holder = nodes[i].gameObject;
                    if (skinIndex < 0)
                    {
                        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                        holder.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
                        continue;
                    }
                    var skin = skins[skinIndex];
                    var renderer = holder.AddComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = mesh;
                    renderer.sharedMaterial = DefaultMaterial;
                    renderer.bones = List("joints", skin).Select(j => nodes[j.GetInt32()]).ToArray();
                    int skeleton = Int(skin, "skeleton");
                    renderer.rootBone = skeleton >= 0 ? nodes[skeleton] : renderer.bones.FirstOrDefault();
                    renderer.localBounds = mesh.bounds;
                }
                var clips = List("animations").ToArray();
                if (clips.Length > 0)
                {
                    var animation = model.AddComponent<Animation>();
                    for (int i = 0; i < clips.Length; i++)
                    {
                        // A clip lasts until its latest key: the largest "max" of its samplers' inputs.
                        float length = List("samplers", clips[i]).Select(s => Accessor(Int(s, "input")))
                            .Select(a => a.TryGetProperty("max", out var max) ? Floats(max)[0] : 0f).DefaultIfEmpty(0f).Max();
                        var clip = new AnimationClip { name = clips[i].TryGetProperty("name", out var cn) ? cn.GetString() : "Take " + i, length = length };
                        animation.AddClip(clip, clip.name);
                    }
                }
                for (int i = 0; i < all.Length; i++)
                    if (all[i].TryGetProperty("extras", out var extras))
                        foreach (var script in List("scripts", extras)) AddScript(nodes[i].gameObject, script);
            }

            /// <summary>
            /// A script of the prefab, as glTF extras give it: its type name and its serialized
            /// fields, each a number, a string, a boolean, a point [x, y, z], a node index
            /// (Transform) or a list of these.
            /// </summary>
            void AddScript(GameObject holder, JsonElement script)
            {
                string typeName = script.GetProperty("type").GetString();
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                    ?? throw new InvalidDataException("No script type " + typeName);
                var component = holder.AddComponent(type);
                if (!script.TryGetProperty("fields", out var fields)) return;
                foreach (var field in fields.EnumerateObject())
                {
                    var info = type.GetField(field.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidDataException(typeName + " has no field " + field.Name);
                    info.SetValue(component, Value(field.Value, info.FieldType));
                }
            }

            object Value(JsonElement value, Type type)
            {
                if (type.IsArray)
                {
                    var items = value.EnumerateArray().ToArray();
                    var array = Array.CreateInstance(type.GetElementType(), items.Length);
                    for (int i = 0; i < items.Length; i++) array.SetValue(Value(items[i], type.GetElementType()), i);
                    return array;
                }
                if (type == typeof(Transform)) return nodes[value.GetInt32()];
                if (type == typeof(Vector3)) return Point(Floats(value), 0);
                if (type == typeof(string)) return value.GetString();
                if (type == typeof(bool)) return value.GetBoolean();
                return Convert.ChangeType(value.GetDouble(), type, CultureInfo.InvariantCulture);
            }

            static float[] Floats(JsonElement array) => array.EnumerateArray().Select(v => v.GetSingle()).ToArray();

            static Vector3 Point(float[] values, int at) => new Vector3(-values[at], values[at + 1], values[at + 2]);

            JsonElement Accessor(int index) => List("accessors").ElementAt(index);

            /// <summary>
            /// The accessor's components, read as floats, with its count of elements.
            /// </summary>
            float[] Read(int index, out int count)
            {
                var accessor = Accessor(index);
                count = accessor.GetProperty("count").GetInt32();
                int width = accessor.GetProperty("type").GetString() switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT4" => 16, var other => throw new InvalidDataException("Accessor type " + other) };
                int kind = accessor.GetProperty("componentType").GetInt32();
                int size = kind == 5126 || kind == 5125 ? 4 : kind == 5123 || kind == 5122 ? 2 : 1;
                var view = List("bufferViews").ElementAt(accessor.GetProperty("bufferView").GetInt32());
                byte[] data = buffers[Int(view, "buffer", 0)];
                int start = Int(view, "byteOffset", 0) + Int(accessor, "byteOffset", 0), stride = Int(view, "byteStride", width * size);
                var values = new float[count * width];
                for (int i = 0; i < count; i++)
                    for (int c = 0; c < width; c++)
                    {
                        int at = start + i * stride + c * size;
                        values[i * width + c] = kind switch
                        {
                            5126 => BitConverter.ToSingle(data, at),
                            5125 => BitConverter.ToUInt32(data, at),
                            5123 => BitConverter.ToUInt16(data, at),
                            5122 => BitConverter.ToInt16(data, at),
                            5121 => data[at],
                            _ => (sbyte)data[at]
                        };
                    }
                return values;
            }

            /// <summary>
            /// A mesh's triangle primitives joined into one mesh: positions, and indices (or the
            /// positions in order when there are none).
            /// </summary>
            Mesh ReadMesh(JsonElement mesh, string name)
            {
                var points = new List<Vector3>();
                var triangles = new List<int>();
                foreach (var primitive in List("primitives", mesh))
                {
                    int first = points.Count;
                    float[] position = Read(primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32(), out int count);
                    for (int i = 0; i < count; i++) points.Add(Point(position, i * 3));
                    int indices = Int(primitive, "indices");
                    float[] order = indices >= 0 ? Read(indices, out _) : Enumerable.Range(0, count).Select(i => (float)i).ToArray();
                    for (int i = 0; i + 2 < order.Length; i += 3)
                        triangles.AddRange(new[] { first + (int)order[i], first + (int)order[i + 2], first + (int)order[i + 1] });
                }
                return Finish(name, points, triangles);
            }
        }
    }
}
