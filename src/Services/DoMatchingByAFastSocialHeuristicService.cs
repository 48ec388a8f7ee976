/*
 * Pairs clusters using a square score matrix, where data[from, to] holds a link score and
 * int.MinValue means no link. FindMatch first removes self links and the weaker side of each
 * mutual link, then builds maps of outgoing and incoming links. It then loops: it records
 * unambiguous pairs from the source side, and again from the target side on the transposed matrix
 * with the maps swapped. When a round records nothing while some cluster still has several links,
 * it discards one pair. Every pairing or discard goes through RemoveConnection, which keeps both
 * maps and the matrix in step. The caller's array is modified in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sebarf.Services.Interfaces;
using Sebarf.Services.Impl;
using Sebarf.Services;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Core.Interfaces;

namespace teltetro.Services
{
    public class DoMatchingByAFastSocialHeuristicService : Service, IDoMatchingService
    {
        
        #region IDoMatchingService Members

        /// <summary>
        /// Walks the sources in order of their best score, highest first; sources with no links
        /// sort first and do nothing. The snapshot fixes only the order. Each Value is the live
        /// list that RemoveConnection edits, so a source emptied earlier in the pass is skipped.
        /// Example: out {0:[2], 1:[2,3]} with data[0,2]=5, data[1,2]=9, data[1,3]=4 visits 1, then
        /// 0. Source 1 is skipped because it has two links. Source 0 is matched to 2, because rival
        /// 1 still has an alternative. That removal leaves 1:[3] for a later pass.
        /// </summary>
        private static Match[] eliminateMultipleConnectionDeterministic(int[,] data, Dictionary<int, IList<int>> outConnection, Dictionary<int, IList<int>> inConnection)
        {
            List<Match> matches = new List<Match>();
            //a cluster has a little predecessors as possible
            //and after each step, remove the two from all sets

            var outConnections =
                 outConnection
                 .OrderBy(x => x.Value.Count == 0 ? int.MinValue : -1 * x.Value.Max(c => data[x.Key, c]))
                 .ToArray();
                

            foreach (var connectionToTest in outConnections)
            { 
                // Only sources with exactly one outgoing link can be settled here.
                if (connectionToTest.Value.Count == 1)
                {
                    //try to merge

                    var targetCluster = connectionToTest.Value[0];
                    var incomingCluster = inConnection[targetCluster];
                    // The link is exclusive in both directions, so it is taken.
                    if (incomingCluster.Count == 1)
                    {
                        int fromIndex = connectionToTest.Key;
                        int toIndex = targetCluster;
                        matches.Add(CreateMatch(fromIndex, toIndex, data));
                        RemoveConnection(fromIndex, toIndex, inConnection, outConnection, data);
                    }
                    else if (incomingCluster.Count == 0)
                    {
                        Check.AssertException(false, "inconsistent datastructure");
                    }
                    else //count > 1
                    {
                        // True when every source pointing at the target has no other link. Those
                        // sources compete only for this one target.
                        bool isCorrectSoFar = true;
                        foreach (var rival in incomingCluster)
                        {
                            if (outConnection[rival].Count > 1)
                            {
                                isCorrectSoFar = false;
                            }
                        }
                        //this is ok
                        if (isCorrectSoFar)
                        {
                            //take the line with the highest priority
                            int fromIndex =
                                incomingCluster
                                    .Select(x => new { Index = x, Distance = data[x, targetCluster] })
                                        .OrderBy(x => x.Distance).Last().Index;

                            int toIndex = targetCluster;
                            matches.Add(CreateMatch(fromIndex, toIndex, data));
                            // RemoveConnection clears and edits incomingCluster itself, so the
                            // loop runs over a copy. Each rival is removed, and the losers leave
                            // with the winner because their only link is gone.
                            int[] all = incomingCluster.ToArray();
                            foreach (var rival in all)
                            {
                                RemoveConnection(rival, toIndex, inConnection, outConnection, data);
                            }
                        }
                        else
                        {
                            // The source is taken only if it alone depends solely on the target.
                            // If any other rival also has the target as its only link, nothing is
                            // decided in this pass.
                            bool isCorrect = true;
                            foreach (var rival in incomingCluster)
                            {
                                if (outConnection[rival].Count <= 1 && rival != connectionToTest.Key)
                                {
                                    isCorrect = false;
                                    break;
                                }
                            }

                            if (isCorrect)
                            {
                                //we chose only on line
                                int fromIndex = connectionToTest.Key;
                                int toIndex = targetCluster;
                                matches.Add(CreateMatch(fromIndex, toIndex, data));
                                RemoveConnection(fromIndex, toIndex, inConnection, outConnection, data);
                            }
                        }
                    }
                }
            }
            return matches.ToArray();
        }

        private static Match CreateMatch(int fromCluster, int toCluster, int[,] data)
        {
            // The score must be read before RemoveConnection overwrites this cell with
            // int.MinValue, so callers create the match first.
            return
                new Match
                {
                    FromIndex = fromCluster,
                    ToIndex = toCluster,
                    Distance = data[fromCluster, toCluster]
                };
        }


        /// <summary>
        /// Each link is listed once in each map, so the two totals must agree before any removal.
        /// Both clusters lose all their own links and are deleted from every other list, so neither
        /// can appear again as a source or a target. Their rows and columns are blanked in the same
        /// symmetric way. That symmetry keeps the matrix consistent after the transpose in
        /// FindMatch undoes itself.
        /// </summary>
        private static void RemoveConnection(int fromCluster, int toCluster, Dictionary<int, IList<int>> inConnection, Dictionary<int, IList<int>> outConnection, int[,] data)
        {
            Check.AssertException(outConnection.Sum(y => y.Value.Count) == inConnection.Sum(y => y.Value.Count), "dsfsdaff");
            foreach (var i in inConnection)
            {
                if (i.Key == fromCluster || i.Key == toCluster)
                {
                    i.Value.Clear();
                }
                i.Value.Remove(fromCluster);
                i.Value.Remove(toCluster);
            }
            foreach (var j in outConnection)
            {
                if (j.Key == fromCluster || j.Key == toCluster)
                {
                    j.Value.Clear();
                }
                j.Value.Remove(fromCluster);
                j.Value.Remove(toCluster);
            }

            //you can never connect twice from a source cluster
            //and you can never
            for (var i = 0; i < data.GetLength(0); i++)
            {
                data[fromCluster, i] = int.MinValue;
                data[i, fromCluster] = int.MinValue;
                data[toCluster, i] = int.MinValue;
                data[i, toCluster] = int.MinValue;
            }
        }

        /// <summary>
        /// Blanks the diagonal, so no cluster can be matched to itself.
        /// </summary>
        private static int[,] eliminateAtoADistances(int[,] data)
        {
            for (int i = 0; i < data.GetLength(0); i++)
            {
                data[i, i] = int.MinValue;
            }
            return data;
        }

        /// <summary>
        /// Keeps only the higher-scored direction of a mutual pair; on a tie the i to j link is
        /// dropped, so the pair loses one side either way.
        /// </summary>
        private static int[,] eliminateTwoFaceConnection(int[,] data)
        {
            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    if (data[i, j] > int.MinValue && data[j, i] > int.MinValue)
                    {
                        // The diagonal is left here and blanked afterwards by
                        // eliminateAtoADistances.
                        if (i == j)
                        {
                            continue;
                        }
                        // Example: data[1,4]=7 and data[4,1]=3 leave only the link from 1 to 4.
                        if (data[i, j] > data[j, i])
                        {
                            data[j, i] = int.MinValue;
                        }
                        else
                        {
                            data[i, j] = int.MinValue;
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Swaps data[i, j] and data[j, i] in place.
        /// </summary>
        private static int[,] transpose(int[,] data)
        {
            // Only the square part given by GetLength(0) is swapped. Calling this twice restores
            // the original matrix.
            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = i + 1; j < data.GetLength(0); j++)
                {
                    int score = data[i, j];
                    data[i, j] = data[j, i];
                    data[j, i] = score;
                }
            }
            return data;
        }

        /// <summary>
        /// Row i lists the columns that hold a score. Every cluster gets a key even when its list
        /// is empty, because callers index the maps directly by cluster.
        /// </summary>
        private static Dictionary<int, IList<int>> calculateOutgoingConnection(int[,] data)
        {
            var d = new Dictionary<int, IList<int>>();
            for (int i = 0; i < data.GetLength(0); i++)
            {
                var l = new List<int>();
                for (int j = 0; j < data.GetLength(0); j++)
                {
                    if (data[i, j] > int.MinValue)
                    {
                        l.Add(j);
                    }
                }
                d.Add(i, l);
            }
            return d;
        }

        /// <summary>
        /// Mirror of calculateOutgoingConnection: column i lists the rows that hold a score.
        /// </summary>
        private static Dictionary<int, IList<int>> calculateIncomingConnection(int[,] data)
        {
            var d = new Dictionary<int, IList<int>>();
            for (int i = 0; i < data.GetLength(0); i++)
            {
                var l = new List<int>();
                for (int j = 0; j < data.GetLength(0); j++)
                {
                    if (data[j, i] > int.MinValue)
                    {
                        l.Add(j);
                    }
                }
                d.Add(i, l);
            }
            return d;
        }

        public Match[] FindMatch(int[,] data)
        {
            var matches = new List<Match>();
            data = eliminateTwoFaceConnection(data);
            data = eliminateAtoADistances(data);

            var outConnection = calculateOutgoingConnection(data);
            var inConnection = calculateIncomingConnection(data);

            // A link from i to j appears once in outConnection[i] and once in inConnection[j], so
            // the totals must be equal.
            Check.AssertException(outConnection.Sum(y => y.Value.Count) == inConnection.Sum(y => y.Value.Count), "false sum");

            bool wentDeterministic;
            bool wentUndeterministic;
            do
            {
                var before = matches.Count;
                // The forward pass settles sources that have a single outgoing link.
                matches.AddRange(eliminateMultipleConnectionDeterministic(data, outConnection, inConnection));
                // The swapped maps go with the transposed scores; their matches are turned round.
                matches.AddRange(eliminateMultipleConnectionDeterministic(transpose(data), inConnection, outConnection)
                    .Select(x => new Match { FromIndex = x.ToIndex, ToIndex = x.FromIndex, Distance = x.Distance }));
                // Restores the orientation, because the fallback below and the next round both
                // read data[source, target].
                transpose(data);
                var after = matches.Count;
                // Progress flag: whether either pass recorded a new match this round.
                wentDeterministic = after > before;

                // True while any cluster, as source or as target, still has more than one link.
                wentUndeterministic = outConnection.Any(x => x.Value.Count > 1) || inConnection.Any(x => x.Value.Count > 1);
                // Runs only when the round made no progress. For each source it takes that
                // source's lowest-scored target, then picks the lowest of those across all
                // sources. Sources without targets sort first and so are never picked. Example: 0
                // to 1 scored 6 and 0 to 2 scored 3 picks the pair 0, 2.
                if (wentUndeterministic && !wentDeterministic)
                {
                    //pick undeterministic match with minimum error
                    var c =
                        outConnection
                            .Select(info =>
                                new
                                {
                                    Target =
                                        info.Value.Select(o => new { Distance = data[info.Key, o], Target = o })
                                             .OrderBy(o => o.Distance)
                                             .FirstOrDefault(),
                                    Key = info.Key
                                })
                            .OrderBy(x => x.Target != null ? -1 * x.Target.Distance : int.MinValue)
                            .Last();

                    // Both clusters are dropped from further matching, and no match is recorded
                    // for them.
                    RemoveConnection(c.Key, c.Target.Target, inConnection, outConnection, data);
                }

            } while (wentDeterministic || wentUndeterministic);

            // No cluster index appears in more than one match, because every recorded pair is
            // immediately passed to RemoveConnection.
            return matches.ToArray();
        }

        #endregion
    }
}
