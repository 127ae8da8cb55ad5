// Stand-in for MelonLoader's logger: each line goes to the console's standard output, prefixed with
// the logger's name, e.g. "[Gravity Gloves] [Warning] ...".
using System;

namespace MelonLoader;

public static class MelonLogger
{
    public class Instance
    {
        private readonly string _name;

        public Instance(string name)
        {
            _name = name;
        }

        public void Msg(string txt) => Write(txt);

        public void Warning(string txt) => Write("[Warning] " + txt);

        public void Error(string txt) => Write("[Error] " + txt);

        // Console.Out is looked up on each line, so output redirected with Console.SetOut is followed.
        private void Write(string line) => Console.Out.WriteLine($"[{_name}] {line}");
    }
}
