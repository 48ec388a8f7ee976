// Stand-in for lplc, an LPL model compiler and solver that can't be had here. It does not read
// the model (Movement.lpl): it reads the score matrix from data.txt in its working directory and
// writes Movement.nom with one 1-based "from;to" line for each pair of a one-to-one assignment,
// picked greedily, highest score first; an entry of int.MinValue is never used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lplc
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var lines = File.ReadAllLines("data.txt");
            int size = int.Parse(lines[1].Trim());
            int dataStart = Array.IndexOf(lines, "__data") + 1;
            var scores = new List<Tuple<int, int, int>>();
            for (int i = 0; i < size; i++)
            {
                var values = lines[dataStart + i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < values.Length; j++)
                {
                    int score = int.Parse(values[j]);
                    if (score != int.MinValue)
                    {
                        scores.Add(Tuple.Create(score, i, j));
                    }
                }
            }
            var usedFrom = new HashSet<int>();
            var usedTo = new HashSet<int>();
            var pairs = new List<string>();
            foreach (var entry in scores.OrderByDescending(s => s.Item1))
            {
                if (!usedFrom.Contains(entry.Item2) && !usedTo.Contains(entry.Item3))
                {
                    usedFrom.Add(entry.Item2);
                    usedTo.Add(entry.Item3);
                    pairs.Add((entry.Item2 + 1) + ";" + (entry.Item3 + 1));
                }
            }
            File.WriteAllLines("Movement.nom", pairs);
            return 0;
        }
    }
}
