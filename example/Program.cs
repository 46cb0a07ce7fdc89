// The start: dotnet run --project example -- <folder> [--battleimprove], then one command a line.
using System;
using System.Linq;
using ImprovisedAmmo.Example;

// The folder is the first argument not starting with --, so flags may come before it.
var folder = args.FirstOrDefault(a => !a.StartsWith("--"));
if (folder == null)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> [--battleimprove]");
    return 2;
}
var game = new Game(folder, args.Contains("--battleimprove"));
for (string line; (line = Console.ReadLine()) != null;)
{
    // Blank lines and # comments are skipped without an echo.
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    // Bad-input errors print and reading goes on; any other exception ends the run.
    try { game.Run(line); }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
    {
        Console.WriteLine("[Game] " + e.Message);
    }
}
return 0;
