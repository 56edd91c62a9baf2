// Stand-in for the game runtime game/OutcastRuntime.exe (a Godot engine build, not rebuilt here):
// it records the arguments it was started with in arguments.txt, in its working directory, one a line,
// and keeps its window open until it is closed.
using System.IO;
using System.Windows.Forms;

internal static class OutcastRuntime
{
    private static void Main(string[] args)
    {
        File.WriteAllLines("arguments.txt", args);
        Application.Run(new Form { Text = "OutcastRuntime stand-in " + string.Join(" ", args) });
    }
}
