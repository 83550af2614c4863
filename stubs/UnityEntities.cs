// Stand-in for Unity.Entities, written from the plug-in's calls: a world that keeps one manager
// of each type.
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    public class World
    {
        public static World Active = new World();

        private readonly Dictionary<Type, object> managers = new Dictionary<Type, object>();

        public T GetOrCreateManager<T>() where T : new()
        {
            if (!managers.TryGetValue(typeof(T), out object manager))
            {
                manager = managers[typeof(T)] = new T();
            }
            return (T)manager;
        }
    }
}
