// Stand-in for the MelonLoader mod loader: only the members that src/ModMain.cs uses. The loading
// itself (finding the mod through MelonInfo, OnInitializeMelon, Harmony PatchAll) is done by the
// host, here example/ and the tests.
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt)
        {
            Console.WriteLine(txt);
        }
    }

    // Names the mod's type for the loader, which loads only assemblies that carry it.
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The loader's UserData folder sits beside the game, which is started from its own folder.
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
