// Stand-in for the game Armageddon, published by stubs/update-server: when started it appends a
// line to started.txt in its working directory and exits.
using System;
using System.IO;

class Armageddon
{
    static void Main()
    {
        File.AppendAllText("started.txt", "Armageddon iniciado em " + DateTime.Now.ToString("o") + Environment.NewLine);
    }
}
