// Example: removes the per-user app data folder, as the uninstaller does.
var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalreRix Benchtop UI");
Console.WriteLine($"{folder} exists: {Directory.Exists(folder)}");
UninstallerActions.Actions.RemoveAppDataFolder();
Console.WriteLine($"{folder} exists: {Directory.Exists(folder)}");
