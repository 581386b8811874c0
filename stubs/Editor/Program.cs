// Stand-in for the host editor's start: writes the sample game project into a folder.
using System;
using System.Linq;

namespace Editor
{
    static class Program
    {
        /// <summary>
        /// args[0] is the folder; each further argument changes a setting: OBB, AssetPacks,
        /// CustomAssetPacks, VisualStudio, IL2CPP, IdeProject, EngineStripping or PatchPackage.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Editor <folder> [OBB|AssetPacks|CustomAssetPacks|VisualStudio|IL2CPP|IdeProject|EngineStripping|PatchPackage]...");
                return 1;
            }
            var sample = new SampleProject();
            foreach (var setting in args.Skip(1))
                sample.Apply(setting);
            sample.Write(args[0]);
            Console.WriteLine($"Sample game project written to {args[0]}");
            return 0;
        }
    }
}
