// Starts the mod in the stand-in host and plays the player from standard input, one action a line
// (see the README); with no input it runs one second and prints what it sees.
using GravityGloves.Example;

var host = new GameHost(Console.Out);
host.Start();
bool any = false;
for (string line; (line = Console.In.ReadLine()) != null;)
{
    any |= line.Trim().Length > 0;
    if (!host.Do(line)) Console.Error.WriteLine("Not understood: " + line);
}
if (!any)
{
    host.Run(1f);
    Console.Write(host.State());
}
