/*
 * Solves a matching over an integer matrix by handing it to the external lplc.exe solver through
 * files in the current directory. FindMatch writes the matrix to data.txt, runs lplc.exe with
 * Movement.lpl, waits for it to exit and reads pairs of indices back from Movement.nom.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Sebarf.Services.Interfaces;
using Sebarf.Diagnostics.Interfaces;

namespace teltetro.Services
{
    public class DoMatchingWithLPLService : Service, IDoMatchingService
    {
        #region IDoMatchingService Members

        public Match[] FindMatch(int[,] data)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("__matrixSize");
            sb.AppendLine();
            // Only the row count is written as the matrix size.
            sb.Append(data.GetLength(0));
            sb.AppendLine();
            sb.Append("__matrixSize");
            sb.AppendLine();
            
            sb.Append("__data");
            sb.AppendLine();
            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    // Each row becomes one line of values, each followed by a space.
                    sb.Append(data[i, j]);
                    sb.Append(" ");
                }
                sb.AppendLine();
            }
            sb.Append("__data");

            string path = Directory.GetCurrentDirectory();
            string filePath = path + "\\data.txt";
            // Overwrites the data.txt written by any earlier call.
            File.WriteAllText(filePath, sb.ToString());

            Process p = new Process();
            p.StartInfo = new ProcessStartInfo("lplc.exe", "Movement.lpl");
            p.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            string destPath = Directory.GetCurrentDirectory() + "\\Movement.nom";
            // The result of an earlier run must not be taken for this one's.
            File.Delete(destPath);
            p.Start();
            // Blocks until the external solver exits; a failed run throws.
            p.WaitForExit();
            int exitCode = p.ExitCode;
            p.Dispose();
            // A non-zero exit code stops the method here, before the result file is read.
            Check.AssertException(exitCode == 0, "lplc.exe failed with exit code " + exitCode);

            List<Match> res = new List<Match>();

            string[] lines = File.ReadAllLines(destPath);
            foreach (string line in lines)
            {
                string[] values = line.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                // The file holds one "from;to" pair per line with 1-based indices, e.g. "3;5"
                // becomes FromIndex 2 and ToIndex 4.
                int fromIndex = int.Parse(values[0]) - 1;
                int toIndex = int.Parse(values[1]) - 1;
                res.Add(new Match() { FromIndex = fromIndex, ToIndex = toIndex });
            }

            return res.ToArray();
        }

        #endregion
    }
}
