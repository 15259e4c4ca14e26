// Stand-in for Il2CppInterop and the Il2CppSystem types that it exposes: plain managed objects, arrays and
// lists in place of the IL2CPP runtime's, and a record of the classes injected into it.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    internal static class Il2CppRuntime
    {
        public static readonly HashSet<Type> InjectedTypes = new HashSet<Type>();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// Only records the type, which this stub's AddComponent checks, unlike Il2CppInterop,
        /// which creates a matching class in the IL2CPP runtime.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            Il2CppRuntime.InjectedTypes.Add(typeof(T));
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;

        protected Il2CppArrayBase(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index] => items[index];

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            return array == null ? null : (T[])array.items.Clone();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items)
        {
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>
        /// Returns the managed System.Type, unlike Il2CppInterop, which returns an
        /// Il2CppSystem.Type.
        /// </summary>
        public Type GetIl2CppType()
        {
            return GetType();
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    // Lets UnityEngine.Object.Instantiate point a copied list at the copies of the objects it holds
    internal interface ICopyableList
    {
        object CopyWith(Func<object, object> copyOf);
    }

    public class List<T> : Object, ICopyableList
    {
        private readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

        public int Count => items.Count;

        public T this[int index] => items[index];

        public void Add(T item)
        {
            items.Add(item);
        }

        object ICopyableList.CopyWith(Func<object, object> copyOf)
        {
            var copy = new List<T>();
            foreach (var item in items)
            {
                copy.Add((T)copyOf(item));
            }
            return copy;
        }
    }
}
