/*
 * Stand-in for the game client BloodlineReborn.exe, which can't be had here: it writes the
 * arguments it was started with to client-started.log in its working directory, then exits.
 */
using System;
using System.IO;

internal static class GameClient
{
    private static void Main(string[] args) {
        File.AppendAllText("client-started.log", string.Join(" ", args) + Environment.NewLine);
    }
}
