// Stands in for the game: the program a user starts. Its one optional argument is a campaign id.
using Game;

string root = AppContext.BaseDirectory;
while (root != null && !Directory.Exists(Path.Combine(root, "game", "Modules", "CustomTroop")))
{
    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
}
if (root == null)
{
    Console.Error.WriteLine("No built module found: build the project first (see README).");
    return 1;
}
var host = new GameHost(Path.Combine(root, "game"), Console.Out);
host.Start(args.FirstOrDefault());
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        if (!host.Execute(line)) break;
    }
    catch (Exception ex)
    {
        Console.WriteLine("Error: " + ex);
    }
}
return 0;
