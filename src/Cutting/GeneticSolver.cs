/*
 * Searches orderings of the parts and their rotation flags with a genetic algorithm, looking for
 * the layout that Fitness.Compare ranks best. Run decodes each genome through
 * LayoutDecoder.DecodeForGoal, scores it with LayoutDecoder.Measure and remembers the best layout
 * seen. Each generation keeps the two best genomes and fills the rest with tournament-picked
 * parents that are crossed over and mutated. The run ends on the generation count, the time limit,
 * a stall streak or cancellation, and only cancellation flags the result as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PrivaTia.Core.Geometry;

namespace PrivaTia.Core.Cutting;

internal static class GeneticSolver
{
    /// <summary>遗传算法求解：在 uw × uh 的标准板上排布全部部件。</summary>
    public static GaResult Run(IReadOnlyList<Instance> items, double uw, double uh, double pl, double pw, bool guillotine,
        CutParams p, IReadOnlyList<Genome> seeds,
        Action<int, int, double, int>? onProgress, CancellationToken ct)
    {
        int n = items.Count;
        var rng = new Random(p.Seed);
        // The population size is clamped to 2..512, so 1000 becomes 512 and 0 becomes 2.
        int popSize = Math.Clamp(p.Population, 2, 512);

        var pop = new List<Genome>(popSize);
        foreach (var s in seeds) pop.Add(s);
        while (pop.Count < popSize) pop.Add(RandomGenome(rng, n));

        // The sentinel has int.MaxValue sheets, so the first measured layout always compares
        // better.
        Fitness bestFit = new Fitness(int.MaxValue, 0);
        List<PackedSheet>? bestLayout = null;
        void TryBetter(List<PackedSheet> layout, Fitness fit)
        {
            // Only a strictly better score replaces the best, so a tie keeps the layout found
            // earlier.
            if (Fitness.Compare(fit, bestFit, p.Goal) < 0) { bestFit = fit; bestLayout = layout; }
        }

        int evals = 0;
        bool isMinCut = p.Goal == CutGoal.MinCut;
        bool isBig = p.Goal == CutGoal.BigRemnant;
        double sheetArea = uw * uh;
        // Gives the percentage of total sheet area that is used. For example, 150 used over 2
        // sheets of area 100 gives 75. A zero-area sheet gives 0.
        double Util(Fitness f) => sheetArea > 0 ? f.UsedArea / (f.Sheets * sheetArea) * 100.0 : 0.0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var fits = new Fitness[pop.Count];
        bool cancelled = false;
        for (int i = 0; i < pop.Count; i++)
        {
            var layout = LayoutDecoder.DecodeForGoal(items, pop[i].Order, pop[i].Rot, uw, uh, pl, pw, p);
            evals++;
            var fit = LayoutDecoder.Measure(layout, isMinCut, isBig);
            fits[i] = fit;
            TryBetter(layout, fit);
            if (ct.IsCancellationRequested) { cancelled = true; break; }
        }
        onProgress?.Invoke(0, bestFit.Sheets, Util(bestFit), evals);

        if (cancelled)
            return new GaResult(bestLayout ?? new List<PackedSheet>(), bestFit, evals, true);

        int stall = 0;
        for (int gen = 1; gen <= p.Generations; gen++)
        {
            // Cancellation returns a flagged result, while hitting the time limit just ends the
            // loop and returns an unflagged one.
            if (ct.IsCancellationRequested) return new GaResult(bestLayout ?? new List<PackedSheet>(), bestFit, evals, true);
            if (sw.Elapsed > p.TimeLimit) break;

            var prevBest = bestFit;
            var next = new List<Genome>(popSize);
            var nextFits = new List<Fitness>(popSize);

            // Elitism: the two best genomes pass on unchanged with their stored fitness, so the
            // best scores stay in the population.
            foreach (var e in Elite(pop, fits, Math.Min(2, popSize), p.Goal)) { next.Add(e); nextFits.Add(fits[pop.IndexOf(e)]); }

            while (next.Count < popSize)
            {
                if (ct.IsCancellationRequested) break;
                Genome parent1 = Tournament(pop, fits, rng, p.Goal);
                Genome parent2 = Tournament(pop, fits, rng, p.Goal);
                Genome child = Crossover(parent1, parent2, rng, n);
                Mutate(child, rng, n);
                var layout = LayoutDecoder.DecodeForGoal(items, child.Order, child.Rot, uw, uh, pl, pw, p);
                evals++;
                var fit = LayoutDecoder.Measure(layout, isMinCut, isBig);
                next.Add(child);
                nextFits.Add(fit);
                TryBetter(layout, fit);
            }
            pop = next;
            fits = nextFits.ToArray();
            onProgress?.Invoke(gen, bestFit.Sheets, Util(bestFit), evals);
            if (ct.IsCancellationRequested) return new GaResult(bestLayout ?? new List<PackedSheet>(), bestFit, evals, true);
            // bestFit changes only on a strict improvement, so a zero comparison means this
            // generation found nothing better. StallGenerations such generations in a row end the
            // run.
            if (Fitness.Compare(bestFit, prevBest, p.Goal) == 0) stall++;
            else stall = 0;
            if (stall >= p.StallGenerations) break;
        }
        return new GaResult(bestLayout ?? new List<PackedSheet>(), bestFit, evals, false);
    }

    // ---- 遗传操作 ----
    private static Genome RandomGenome(Random rng, int n)
    {
        int[] order = Enumerable.Range(0, n).ToArray();
        // Fisher–Yates shuffle: each position i swaps with a random index in 0..i, which gives a
        // uniform permutation.
        for (int i = n - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        var rot = new bool[n];
        for (int i = 0; i < n; i++) rot[i] = rng.Next(2) == 1;
        return new Genome { Order = order, Rot = rot };
    }

    private static List<Genome> Elite(List<Genome> population, Fitness[] fits, int count, CutGoal goal)
    {
        var idx = Enumerable.Range(0, population.Count).ToArray();
        // Sorts the indices best first by Compare. Count must not exceed the population size.
        Array.Sort(idx, (a, b) => Fitness.Compare(fits[a], fits[b], goal));
        var res = new List<Genome>(count);
        for (int i = 0; i < count; i++) res.Add(population[idx[i]]);
        return res;
    }

    private static Genome Tournament(List<Genome> population, Fitness[] fits, Random rng, CutGoal goal)
    {
        // Makes three random picks, with repeats allowed. A later pick replaces the current one
        // only when it is strictly better.
        int best = rng.Next(population.Count);
        for (int k = 1; k < 3; k++)
        {
            int c = rng.Next(population.Count);
            if (Fitness.Compare(fits[c], fits[best], goal) < 0) best = c;
        }
        return population[best];
    }

    private static Genome Crossover(Genome a, Genome b, Random rng, int n)
    {
        var child = new Genome { Order = new int[n], Rot = new bool[n] };
        int start = rng.Next(n);
        // The segment length is 1..n-1, or 1 when n is 1.
        int length = 1 + rng.Next(Math.Max(1, n - 1));
        var fromA = new bool[n];
        var taken = new bool[n];
        for (int i = 0; i < length; i++)
        {
            int pos = (start + i) % n;
            child.Order[pos] = a.Order[pos];
            taken[pos] = true;
            // fromA is indexed by gene value, which assumes Order is a permutation of 0..n-1.
            fromA[a.Order[pos]] = true;
        }
        // Example: with n=5, start 3 and length 2, positions 3 and 4 are copied from a. Positions
        // 0, 1 and 2 are then filled with b's remaining genes in b's order, read from position 3
        // onward.
        int write = (start + length) % n;
        for (int i = 0; i < n; i++)
        {
            int gene = b.Order[(i + start) % n];
            if (fromA[gene]) continue;
            while (taken[write]) write = (write + 1) % n;
            child.Order[write] = gene;
            write = (write + 1) % n;
        }
        // Each rotation flag comes from either parent with equal odds.
        for (int i = 0; i < n; i++) child.Rot[i] = rng.Next(2) == 0 ? a.Rot[i] : b.Rot[i];
        return child;
    }

    private static void Mutate(Genome g, Random rng, int n)
    {
        double r = rng.NextDouble();
        // Swaps two positions 45% of the time, moves one gene 40% of the time, and otherwise flips
        // one rotation. When n is 1, only the flip runs.
        if (r < 0.45 && n > 1)
        {
            int i = rng.Next(n), j = rng.Next(n);
            (g.Order[i], g.Order[j]) = (g.Order[j], g.Order[i]);
        }
        else if (r < 0.85 && n > 1)
        {
            int i = rng.Next(n), j = rng.Next(n);
            int gene = g.Order[i];
            // Moves the gene at i to j and shifts the ones between: [a,b,c,d] with i=1 and j=3
            // becomes [a,c,d,b].
            if (i < j) { for (int k = i; k < j; k++) g.Order[k] = g.Order[k + 1]; g.Order[j] = gene; }
            else { for (int k = i; k > j; k--) g.Order[k] = g.Order[k - 1]; g.Order[j] = gene; }
        }
        else { int i = rng.Next(n); g.Rot[i] = !g.Rot[i]; }
    }
}
