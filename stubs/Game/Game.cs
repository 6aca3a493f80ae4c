// Stand-in for the game client, which can't be had here: ClientEngine.Launch starts it as Wow.exe
// in the game folder. It writes one line naming its working folder to game-started.txt there, so
// Play can be seen to have started it, and exits.
using System;
using System.IO;

namespace BrabeRex.Lite.Stubs
{
    static class Game
    {
        static void Main() { File.AppendAllText("game-started.txt", "Started in " + Environment.CurrentDirectory + Environment.NewLine); }
    }
}
