// Stand-in for MelonLoader: the mod base class, the console logger, the UserData folder and the
// assembly attributes that tell the loader which class is the mod.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        // Lines carry the calling mod's name, taken from its MelonInfo (or its assembly name).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) => Write(Assembly.GetCallingAssembly(), "", txt);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt) => Write(Assembly.GetCallingAssembly(), "[Warning] ", txt);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string txt) => Write(Assembly.GetCallingAssembly(), "[Error] ", txt);

        /// <summary>
        /// Prints only to the console, while MelonLoader's logger also writes a log file.
        /// </summary>
        private static void Write(Assembly caller, string level, string txt)
        {
            string name = caller.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? caller.GetName().Name;
            Console.WriteLine($"[{name}] {level}{txt}");
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { Type = type; Name = name; Version = version; Author = author; }
        public Type Type { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Resolved here against the process's current directory and settable, whereas MelonLoader
        /// places UserData under the game's root folder.
        /// </summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
