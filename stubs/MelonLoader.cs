// Stand-in for MelonLoader, the loader that starts the mod in the game: only what the mod calls.
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Warning(string message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The game folder is the working directory; the loader creates UserData in it.
        public static string UserDataDirectory =>
            Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "UserData")).FullName;
    }
}
