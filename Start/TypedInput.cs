using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Conflux.Start
{
    /// <summary>
    /// The lines of typed input: a script file's lines at once, or stdin's as they are typed
    /// (read on a background thread so the frames go on while nothing is typed).
    /// </summary>
    public sealed class TypedInput
    {
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        /// <summary>No line is waiting and none will come.</summary>
        public bool Ended => _lines.IsCompleted;

        public bool TryTake(out string line) => _lines.TryTake(out line);

        public static TypedInput FromFile(string path)
        {
            var input = new TypedInput();
            foreach (string line in File.ReadAllLines(path)) input._lines.Add(line);
            input._lines.CompleteAdding();
            return input;
        }

        public static TypedInput FromStdin()
        {
            var input = new TypedInput();
            var reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null) input._lines.Add(line);
                }
                catch (IOException) { }
                input._lines.CompleteAdding();
            }) { IsBackground = true, Name = "typed input" };
            reader.Start();
            return input;
        }
    }
}
