/*
 * Deletes a fixed subfolder and everything in it from the current user's local application data
 * folder, when that subfolder exists.
 */
using System;
using System.IO;

namespace UninstallerActions
{
    public class Actions
    {
        public static void RemoveAppDataFolder()
        {
            string subfolder = "DalreRix Benchtop UI";
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string combinedPath = Path.Combine(appDataFolder, subfolder);
            // Skips an absent folder, which Directory.Delete would otherwise report by throwing.
            if (Directory.Exists(combinedPath))
            {
                // Passing true deletes recursively, including nested files and subfolders.
                Directory.Delete(combinedPath, true);
            }
        }
    }
}
