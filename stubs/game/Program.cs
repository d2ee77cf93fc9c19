// Stand-in del cliente del juego (HB Zendevel.exe), que es un programa aparte
// y no se reconstruye aquí. Solo deja constancia de que fue iniciado: agrega
// una línea con su directorio de trabajo a game-started.log en ese directorio.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        string dir = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(dir, "game-started.log"), dir + Environment.NewLine);
    }
}
