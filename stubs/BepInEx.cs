// Stand-in for BepInEx, written from the plug-in's calls: the plug-in base class, its attribute,
// and the loader's part, which puts each plug-in on a GameObject of its own.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public static class PluginLoader
    {
        public static void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
                if (plugin != null)
                {
                    new GameObject(plugin.Name).AddComponent(type);
                }
            }
        }
    }
}
