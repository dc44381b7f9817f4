// Stand-in of Unity's serializer rules: which fields of a script or [Serializable] type Unity keeps (JsonUtility writes and reads them, Instantiate copies them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Serialization
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();

        static bool IsEngineType(Type type) => type.Assembly == typeof(Object).Assembly;

        /// <summary>
        /// The serialized fields of a type, base class fields first: public or [SerializeField],
        /// not static, readonly, const or [NonSerialized], of a type Unity can serialize. The
        /// engine's own base classes (MonoBehaviour, ScriptableObject...) contribute none.
        /// </summary>
        internal static FieldInfo[] Fields(Type type)
        {
            lock (fields)
            {
                if (fields.TryGetValue(type, out var known)) return known;
                var chain = new List<Type>();
                bool engineStruct = type.IsValueType && IsEngineType(type);
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && (engineStruct || !IsEngineType(t)); t = t.BaseType)
                    chain.Add(t);
                chain.Reverse();
                var found = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (IsSerialized(field) && IsSerializable(field.FieldType)) found.Add(field);
                return fields[type] = found.ToArray();
            }
        }

        static bool IsSerialized(FieldInfo field)
            => !field.IsStatic && !field.IsInitOnly && !field.IsLiteral && !Attribute.IsDefined(field, typeof(NonSerializedAttribute))
               && (field.IsPublic || Attribute.IsDefined(field, typeof(SerializeField)));

        internal static bool IsSerializable(Type type)
        {
            if (IsScalar(type) || typeof(Object).IsAssignableFrom(type)) return true;
            var element = ElementType(type);
            if (element != null) return ElementType(element) == null && IsSerializable(element);
            return IsSerializableObject(type);
        }

        internal static bool IsScalar(Type type)
            => type == typeof(string) || type.IsEnum || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr));

        /// <summary>
        /// A [Serializable] class or struct of the game, or a struct of the engine (Vector3, Color...).
        /// </summary>
        internal static bool IsSerializableObject(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type.IsAbstract || type.IsGenericTypeDefinition || type.IsPointer) return false;
            if (typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.Assembly == typeof(object).Assembly) return false;
            if (IsEngineType(type)) return type.IsValueType;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>
        /// The element type of a one-dimensional array or a List; null for anything else.
        /// </summary>
        internal static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        internal static object New(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }

        /// <summary>
        /// Instantiate's copy of one component. A game script gets copies of its serialized fields;
        /// an engine component (a stand-in) gets all of its state. References to objects of the
        /// cloned hierarchy point at their clones.
        /// </summary>
        internal static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour behaviour) ((Behaviour)target).enabledValue = behaviour.enabledValue;
            var type = source.GetType();
            if (IsEngineType(type))
            {
                for (var t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsLiteral) field.SetValue(target, Remap(field.GetValue(source), map));
                return;
            }
            foreach (var field in Fields(type)) field.SetValue(target, Copy(field.GetValue(source), map, 0));
        }

        /// <summary>
        /// An engine component's value: arrays and lists are copied with their object references
        /// remapped; anything else is shared.
        /// </summary>
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var clone) ? clone : o;
                case Array array when array.Rank == 1:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object item) copy.SetValue(Remap(item, map), i);
                    return copy;
                case IList list when ElementType(value.GetType()) != null:
                    var made = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) made.Add(Remap(item, map));
                    return made;
                default: return value;
            }
        }

        /// <summary>
        /// A game script's serialized value, copied as Unity's serializer does: collections and
        /// [Serializable] objects deeply, object references remapped.
        /// </summary>
        static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var clone) ? clone : o;
            var type = value.GetType();
            if (IsScalar(type)) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && ElementType(type) != null)
            {
                var made = (IList)Activator.CreateInstance(type);
                foreach (var item in list) made.Add(Copy(item, map, depth + 1));
                return made;
            }
            if (!IsSerializableObject(type) || depth > MaxDepth) return type.IsValueType ? value : null;
            var result = New(type);
            foreach (var field in Fields(type)) field.SetValue(result, Copy(field.GetValue(value), map, depth + 1));
            return result;
        }
    }
}
