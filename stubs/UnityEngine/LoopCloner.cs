// Stand-in for the engine's Object.Instantiate: clones a GameObject hierarchy with its components,
// copies the serialized fields (public or [SerializeField], not [NonSerialized]) by reflection and
// remaps references into the cloned hierarchy, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly object Skip = new object();

        internal static Object Clone(Object original, Transform parent, bool worldStays, bool usePose, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject;
            if (srcGo is null && original is Component comp) srcGo = comp.gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceComparer.Instance);
            if (srcGo is null)
            {
                if (original is Material material) return new Material(material) { name = material.name + "(Clone)" };
                // For a non-GameObject such as a ScriptableObject, this stub starts from a
                // MemberwiseClone. As a result, non-serialized fields keep the original's values
                // and share its reference objects. Unity builds a fresh instance, so those fields
                // would hold their initializer values instead.
                Object copy = original.ShallowCopy();
                copy.m_Name = original.m_Name + "(Clone)";
                CopyFields(original, copy, map, 0);
                if (copy is ScriptableObject) World.LooseObjects.Add(copy);
                return copy;
            }
            List<Component> pairs = new List<Component>();
            GameObject root = CloneTree(srcGo, map, pairs);
            root.m_Name = srcGo.m_Name + "(Clone)";
            foreach (Component src in pairs) CopyFields(src, (Component)map[src], map, 0);
            Transform rt = root.m_Transform;
            Transform st = srcGo.m_Transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
                SetSceneFromParent(root, parent);
            }
            else
            {
                World.PlaceRoot(root, SceneManagement.SceneManager.ActiveData);
            }
            if (usePose)
            {
                rt.position = position;
                rt.rotation = rotation;
            }
            else if (parent == null || worldStays)
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
            }
            World.RefreshActivation(root);
            return (Object)map[original];
        }

        private static void SetSceneFromParent(GameObject go, Transform parent)
        {
            go.m_Scene = parent.m_GameObject.m_Scene;
            foreach (Transform child in go.m_Transform.m_Children) SetSceneFromParent(child.m_GameObject, go.m_Transform);
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<Component> pairs)
        {
            GameObject dst = new GameObject(src.m_Name, src.m_Transform is RectTransform);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            map[src.m_Transform] = dst.m_Transform;
            pairs.Add(src.m_Transform);
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component c = src.m_Components[i];
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = dst;
                dst.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add(c);
            }
            foreach (Transform child in src.m_Transform.m_Children)
            {
                GameObject childCopy = CloneTree(child.m_GameObject, map, pairs);
                childCopy.m_Transform.m_Parent = dst.m_Transform;
                dst.m_Transform.m_Children.Add(childCopy.m_Transform);
            }
            return dst;
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (!engine && (f.IsInitOnly || !f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                object value = CopyValue(f.GetValue(src), map, depth);
                if (!ReferenceEquals(value, Skip)) f.SetValue(dst, value);
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            // A null field of a [Serializable] user class stays null in the clone. Unity's
            // serializer cannot store null for such a field, so in Unity the copy would hold a new
            // default instance.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (depth > 10 || value is Delegate) return Skip;
            if (t.IsValueType)
            {
                if (IsUserSerializable(t))
                {
                    object boxed = value;
                    CopyFields(value, boxed, map, depth + 1);
                    return boxed;
                }
                return value;
            }
            if (t.IsArray)
            {
                Array a = (Array)value;
                if (a.Rank != 1) return Skip;
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    object v = CopyValue(a.GetValue(i), map, depth + 1);
                    if (!ReferenceEquals(v, Skip)) copy.SetValue(v, i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                {
                    object v = CopyValue(item, map, depth + 1);
                    list.Add(ReferenceEquals(v, Skip) ? null : v);
                }
                return list;
            }
            if (IsUserSerializable(t) && !(value is IEnumerable))
            {
                object copy = FormatterServices.GetUninitializedObject(t);
                ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                ctor?.Invoke(copy, null);
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return Skip;
        }

        private static bool IsUserSerializable(Type t)
        {
            if (!t.IsSerializable || t.Assembly == typeof(Object).Assembly) return false;
            string asm = t.Assembly.GetName().Name;
            return !asm.StartsWith("System", StringComparison.Ordinal) && asm != "mscorlib" && asm != "netstandard";
        }
    }
}
