using System.Collections.Generic;
using System.Linq;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    /// <summary>
    /// Solves the flow network as a minimum-cost maximum flow from StartIndex to TargetIndex, and
    /// returns each arc that carries flow and touches neither of them as a match.
    /// </summary>
    public class DoMatchingServiceCalraren : Service, IDoMatchingService2
    {
        public Match[] FindMatch(MatchingServiceInputData data)
        {
            // The nodes are the indices that the arcs name. Residual arc 2k is data.Arcs[k] and
            // 2k+1 its reverse, so parallel arcs stay separate.
            var nodes = new Dictionary<int, int>();
            var arcs = data.Arcs ?? new MatchingServiceInputData.Arc[0];
            var from = new int[2 * arcs.Length];
            var to = new int[2 * arcs.Length];
            var residual = new int[2 * arcs.Length];
            var cost = new long[2 * arcs.Length];
            for (int k = 0; k < arcs.Length; k++)
            {
                from[2 * k] = to[2 * k + 1] = NodeOf(nodes, arcs[k].FromIndex);
                to[2 * k] = from[2 * k + 1] = NodeOf(nodes, arcs[k].ToIndex);
                residual[2 * k] = arcs[k].Capacity;
                cost[2 * k] = arcs[k].Cost;
                cost[2 * k + 1] = -arcs[k].Cost;
            }
            int start = NodeOf(nodes, data.StartIndex);
            int target = NodeOf(nodes, data.TargetIndex);

            // Successive shortest paths: each round sends flow along the cheapest path that still
            // has room, found by Bellman-Ford since reverse arcs cost less than nothing.
            while (true)
            {
                var distance = Enumerable.Repeat(long.MaxValue, nodes.Count).ToArray();
                var via = Enumerable.Repeat(-1, nodes.Count).ToArray();
                distance[start] = 0;
                for (bool changed = true; changed; )
                {
                    changed = false;
                    for (int e = 0; e < from.Length; e++)
                    {
                        if (residual[e] > 0 && distance[from[e]] != long.MaxValue && distance[from[e]] + cost[e] < distance[to[e]])
                        {
                            distance[to[e]] = distance[from[e]] + cost[e];
                            via[to[e]] = e;
                            changed = true;
                        }
                    }
                }
                if (distance[target] == long.MaxValue)
                {
                    break;
                }
                int push = int.MaxValue;
                for (int e = via[target]; e >= 0; e = via[from[e]])
                {
                    push = System.Math.Min(push, residual[e]);
                }
                for (int e = via[target]; e >= 0; e = via[from[e]])
                {
                    residual[e] -= push;
                    residual[e ^ 1] += push;
                }
            }

            var ends = new[] { data.StartIndex, data.TargetIndex };
            return arcs.Where((arc, k) => residual[2 * k + 1] > 0 && !ends.Contains(arc.FromIndex) && !ends.Contains(arc.ToIndex))
                       .Select(arc => new Match { FromIndex = arc.FromIndex, ToIndex = arc.ToIndex, Distance = arc.Cost })
                       .ToArray();
        }

        private static int NodeOf(Dictionary<int, int> nodes, int index)
        {
            int node;
            if (!nodes.TryGetValue(index, out node))
            {
                node = nodes.Count;
                nodes.Add(index, node);
            }
            return node;
        }
    }
}
