// Stand-in for the main program that the launcher unpacks and starts: the real one is not part of
// this project. It only tells that it ran, and from which working folder.
using System;
using System.IO;

internal static class FentaVio {
    private static void Main() {
        Console.WriteLine("fentaVio stand-in, working folder: " + Directory.GetCurrentDirectory());
    }
}
