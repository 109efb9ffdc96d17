using System;
using System.Collections.Generic;
using System.Linq;
using CaltaRio.Core;

namespace Attendance {
    /// <summary>
    /// Layouts and their runs are built once, at type initialization; every decode scores every run
    /// of every layout.
    /// </summary>
    public static class PlateDecoder {
        /// <summary>
        /// Each tail with each middle gives three layouts, and each tail with each short middle
        /// gives one. With 10 middles and 2 tails that is 2 × (30 + 3) = 66 layouts, plus the 3
        /// fixed ones = 69.
        /// </summary>
        private static PlateLayout[] BuildLayouts() {
            List<PlateLayout> layouts = [];

            string[][] tails = [[Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns()],
                [Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns()]];
            List<string[]> middleList = [[Resources.Messages.NT()], [Resources.Messages.Nt()]];
            // Only the first two characters of each PairGroups entry are used, each becoming its
            // own position, so every entry needs at least two.
            middleList.AddRange(PairGroups.Select(static pair => new[] {pair[0].ToString(), pair[1].ToString()}));
            string[][] middles = middleList.ToArray();
            string[][] shortMiddles = [[Resources.Messages.NT(), Resources.Messages.NU()], [Resources.Messages.NT(), Resources.Messages.IP()], [Resources.Messages.kq(), Resources.Messages.Nu(), Resources.Messages.NU()]];
            foreach (string[] tail in tails) {
                foreach (string[] middle in middles) {
                    layouts.Add(new PlateLayout(Resources.Messages.NV(), [Resources.Messages.ke(), .. middle, .. tail]));
                    layouts.Add(new PlateLayout(Resources.Messages.Nv(), [Resources.Messages.ke(), .. middle, Resources.Messages.dI(), .. tail]));
                    layouts.Add(new PlateLayout(Resources.Messages.NW(), [Resources.Messages.Nw(), Resources.Messages.ke(), .. middle, .. tail]));
                }
                foreach (string[] shortMiddle in shortMiddles) {
                    layouts.Add(new PlateLayout(Resources.Messages.NX(), [Resources.Messages.ke(), .. shortMiddle, Resources.Messages.dI(), .. tail]));
                }
            }
            layouts.Add(new PlateLayout(Resources.Messages.Nx(), [Resources.Messages.ke(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.NY(), Resources.Messages.Ns(), Resources.Messages.Ns()]));
            layouts.Add(new PlateLayout(Resources.Messages.Ny(), [Resources.Messages.ke(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.dI(), Resources.Messages.NY(), Resources.Messages.Ns(), Resources.Messages.Ns()]));
            layouts.Add(new PlateLayout(Resources.Messages.NZ(), [Resources.Messages.ke(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.dI(), Resources.Messages.NY(), Resources.Messages.Ns(), Resources.Messages.Ns(), Resources.Messages.Ns()]));
            return [.. layouts];
        }

        /// <summary>
        /// The letters found in number plates, including both V and Y.
        /// </summary>
        public const string LetterAlphabet = "ABCDEFGHKLMNPSTUVXYZ";

        /// <summary>
        /// Includes R as well.
        /// </summary>
        public const string LetterAlphabetWithR = "ABCDEFGHKLMNPSTUVXYZR";

        /// <summary>
        /// Enumerable.Range takes a start and a count: Range(14, 28) is 14..41 and Range(47, 40) is
        /// 47..86.
        /// </summary>
        public static readonly IReadOnlySet<int> CodeSet = new HashSet<int>([
            11, 12,
            ..Enumerable.Range(14, 28),
            43,
            ..Enumerable.Range(47, 40),
            88,
            89,
            90,
            92,
            93,
            94,
            95,
            97,
            98,
            99,
        ]);
        private const string Digits = "0123456789";

        public static readonly string[] PairGroups = [Resources.Messages.Nz(), Resources.Messages.nA(), Resources.Messages.na(), Resources.Messages.nB(), Resources.Messages.nb(), Resources.Messages.nC(), Resources.Messages.nc(), Resources.Messages.nD()];
        private const string NonZeroDigits = "123456789";

        private static readonly string[] LetterPairs = [Resources.Messages.nd(), Resources.Messages.nE(), Resources.Messages.ne()];
        /// <summary>
        /// Static fields initialize in textual order, and BuildLayouts and ExpandRuns read CodeSet,
        /// PairGroups and LetterPairs, so this must stay below them or it reads null.
        /// </summary>
        private static readonly PlateLayout[] Layouts = BuildLayouts();

        /// <summary>
        /// A plate layout: its kind and the allowed characters for each position.
        /// </summary>
        private sealed record PlateLayout(string Kind, string[] Positions) {
            private readonly string kind = Kind;
            private readonly string[] positions = Positions;

            // The distinct character runs that this layout expands to, precomputed once.
            private readonly string[][] runs = ExpandRuns(Positions);

            public string Kind { get => kind; init => kind = value; }
            public string[] Positions { get => positions; init => positions = value; }
            /// <summary>
            /// A layout is two-line when any position equals the dI marker.
            /// </summary>
            public bool TwoLines => Positions.Contains(Resources.Messages.dI());
            public string[][] Runs => runs;

            /// <summary>
            /// A ke position becomes two digit positions tied through CodeSet, giving one run per
            /// tens digit; for tens 9 the second position allows 0, 2, 3, 4, 5, 7, 8 and 9. An NY
            /// position becomes two fixed letters, giving one run per LetterPairs entry. A layout
            /// with one ke and one NY therefore has 9 × 3 = 27 runs.
            /// </summary>
            private static string[][] ExpandRuns(string[] positions) {
                IEnumerable<string[]> expanded = [Array.Empty<string>()];
                foreach (string position in positions) {
                    if (position == Resources.Messages.ke()) {
                        // Tens digits with no code in CodeSet produce no run.
                        expanded = expanded.SelectMany(static run =>
                            from digit in Enumerable.Range(1, 9)
                            where CodeSet.Any(code => code / 10 == digit)
                            select (string[])[.. run, digit.ToString(), new string(CodeSet.Where(code => code / 10 == digit).Select(static code => (char)('0' + code % 10)).ToArray())]);
                    } else if (position == Resources.Messages.NY()) {
                        expanded = expanded.SelectMany(static run =>
                            from pair in LetterPairs
                            select (string[])[.. run, pair[0].ToString(), pair[1].ToString()]);
                    } else {
                        // Any other position is kept as is, as the string of characters allowed
                        // there.
                        expanded = expanded.Select(run => (string[])[.. run, position]);
                    }
                }
                // Materializes once so the deferred SelectMany chain is not re-evaluated on each
                // read of Runs.
                return expanded.ToArray();
            }
        }

        /// <summary>
        /// Maps the prefix's vehicle type number to the corresponding vehicle type.
        /// </summary>
        public static PlateVehicle ClassifyVehicle(int code) => code switch {
            1 or 3 => PlateVehicle.Bike,
            2 or 5 or 7 => PlateVehicle.Car,
            _ => PlateVehicle.Unknown,
        };

        /// <summary>
        /// Finds the most probable plate reading over all known layouts.
        /// </summary>
        /// <param name="logits">The pre-softmax forward values of the model.</param>
        /// <param name="steps">Number of time steps in the output.</param>
        /// <param name="classes">Number of classes per time step, the last one being the blank.</param>
        /// <param name="chars">Alphabet dictionary</param>
        /// <param name="twoLines">true for two-line plates, false for single line</param>
        /// <param name="vehicle">Filter out plates that don't match given vehicle type</param>
        /// <returns>The best reading, its log probability, and the kind of the layout it matched</returns>
        public static (string prefix, double bestProbability, string bestPattern) DecodeBestPlate(ReadOnlySpan<float> logits, int steps, int classes, string chars, bool? twoLines = null, PlateVehicle vehicle = PlateVehicle.Unknown) {
            // Log-softmax per step; subtracting the step's max keeps Exp from overflowing. For
            // logits 1000 and 1000: max 1000, sum 2, each log probability −ln 2 ≈ −0.693. Logits
            // must hold steps × classes values, laid out step by step.
            double[] logProbs = new double[steps * classes];
            for (int step = 0; step < steps; step++) {
                double max = double.MinValue;
                for (int c = 0; c < classes; c++) max = Math.Max(max, logits[step * classes + c]);
                double sum = 0;
                for (int c = 0; c < classes; c++) sum += Math.Exp(logits[step * classes + c] - max);
                double logSum = max + Math.Log(sum);
                for (int c = 0; c < classes; c++) logProbs[step * classes + c] = logits[step * classes + c] - logSum;
            }
            (string prefix, double bestProbability, string bestPattern) best = (Resources.Messages.aW(), double.NegativeInfinity, Resources.Messages.aW());
            foreach (PlateLayout layout in Layouts) {
                // A null twoLines keeps both single- and two-line layouts.
                if (twoLines.HasValue && layout.TwoLines != twoLines) continue;
                // Bike layouts are recognized only by a Kind ending in the NX kind, which the
                // short-middle layouts use.
                bool isBike = layout.Kind.EndsWith(Resources.Messages.NX(), StringComparison.Ordinal);
                // If this plate is a bike plate, and the pattern is not a bike plate, skip it.
                if (vehicle == PlateVehicle.Bike && !isBike) continue;
                // If this plate is a car plate, and the pattern is a bike plate, skip it.
                if (vehicle == PlateVehicle.Car && isBike) continue;
                foreach (string[] run in layout.Runs) {
                    (double score, string text) = MatchRun(logProbs, steps, classes, chars, run);
                    // Strict comparison, so on a tie the earlier layout and run in build order
                    // wins. Empty text marks a run that could not be matched.
                    if (text.Length > 0 && score > best.bestProbability) best = (text, score, layout.Kind);
                }
            }
            return best;
        }

        /// <summary>
        /// Matches the log probabilities against a run of allowed characters per position with a left-to-right Viterbi pass.
        /// </summary>
        /// <param name="logProbs">The log probabilities, shaped as (<paramref name="steps"/>, <paramref name="classes"/>)</param>
        /// <param name="steps">The number of time steps</param>
        /// <param name="classes">The number of classes per time step, the last one being the blank</param>
        /// <param name="alphabet">The alphabet dictionary</param>
        /// <param name="run">For each position, a string listing the characters allowed there.</param>
        private static (double score, string text) MatchRun(double[] logProbs, int steps, int classes, string alphabet, string[] run) {
            int blank = classes - 1;
            int length = run.Length;

            // Alphabet indices of the distinct characters allowed at each position
            int[][] candidates = run.Select(allowed => allowed.Select(c => alphabet.IndexOf(c)).Where(index => index >= 0 && index < blank).Distinct().ToArray()).ToArray();
            // A position with no usable candidate can never be emitted, so the run cannot match.
            if (candidates.Any(static c => c.Length == 0)) return (double.NegativeInfinity, Resources.Messages.aW());

            // Log probabilities of having just emitted each candidate at each position
            double[][] emitted = candidates.Select(static c => Enumerable.Repeat(double.NegativeInfinity, c.Length).ToArray()).ToArray();
            // Log probabilities of waiting on a blank after each position
            double[] waiting = Enumerable.Repeat(double.NegativeInfinity, length).ToArray();
            // Accumulated blanks before the first position
            double leading = 0;

            // Backpointers for the backtrack; memory grows as steps × positions × candidates.
            int[][][] origins = new int[steps][][];
            bool[][] leftEmitted = new bool[steps][];
            int[][] bestEmitted = new int[steps][];

            // All next values are computed from the previous step's arrays and swapped in only at
            // the end. Updating in place would let one step advance more than one position.
            for (int step = 0; step < steps; step++) {
                int offset = step * classes;
                double[][] nextEmitted = new double[length][];
                int[][] origin = new int[length][];
                for (int position = 0; position < length; position++) {
                    int[] chars = candidates[position];
                    nextEmitted[position] = new double[chars.Length];
                    origin[position] = new int[chars.Length];
                    // Best and second best candidates of the previous position
                    int best = -1;
                    int second = -1;
                    if (position > 0) {
                        for (int k = 0; k < emitted[position - 1].Length; k++) {
                            if (best < 0 || emitted[position - 1][k] > emitted[position - 1][best])
                                (second, best) = (best, k);
                            else if (second < 0 || emitted[position - 1][k] > emitted[position - 1][second])
                                second = k;
                        }
                    }
                    for (int k = 0; k < chars.Length; k++) {
                        double score = emitted[position][k];
                        // Index of the previous candidate (-2 = came from a blank, -1 = repeat of the same character)
                        int source = -1;

                        // At step 0 every waiting value is −∞, so only position 0 can start, from
                        // the leading blanks.
                        double start = position == 0 ? leading : waiting[position - 1];
                        // Strict comparison, so a tie keeps the repeat.
                        if (start > score) {
                            score = start;
                            source = -2;
                        }
                        if (position > 0) {
                            // The same character twice in a row needs a blank between, so take the second best then
                            int previous = best >= 0 && candidates[position - 1][best] == chars[k] ? second : best;
                            if (previous >= 0 && emitted[position - 1][previous] > score) {
                                score = emitted[position - 1][previous];
                                source = previous;
                            }
                        }
                        nextEmitted[position][k] = score + logProbs[offset + chars[k]];
                        origin[position][k] = source;
                    }
                }

                double[] nextWaiting = new double[length];
                bool[] fromEmitted = new bool[length];
                int[] topIndex = new int[length];

                for (int position = 0; position < length; position++) {
                    int top = 0;
                    for (int k = 1; k < emitted[position].Length; k++) if (emitted[position][k] > emitted[position][top]) top = k;
                    topIndex[position] = top;
                    // A tie keeps the path in the blank. Only the top candidate is recorded, and
                    // the backtrack relies on topIndex matching it.
                    if (waiting[position] >= emitted[position][top]) {
                        nextWaiting[position] = waiting[position] + logProbs[offset + blank];
                        fromEmitted[position] = false;
                    } else {
                        nextWaiting[position] = emitted[position][top] + logProbs[offset + blank];
                        fromEmitted[position] = true;
                    }
                }

                // Log probability of an all-blank prefix up to this step.
                leading += logProbs[offset + blank];
                origins[step] = origin;
                leftEmitted[step] = fromEmitted;
                bestEmitted[step] = topIndex;
                emitted = nextEmitted;
                waiting = nextWaiting;
            }

            // Find the most probable path
            int last = length - 1;
            int lastBest = 0;
            for (int k = 1; k < emitted[last].Length; k++) if (emitted[last][k] > emitted[last][lastBest]) lastBest = k;

            // A tie ends on the emitted character rather than the blank.
            bool inBlank = waiting[last] > emitted[last][lastBest];
            double total = inBlank ? waiting[last] : emitted[last][lastBest];
            // This stays −∞ when the steps cannot hold every position: 8 positions need at least 8
            // steps, plus one blank for each pair of equal neighbours.
            if (double.IsNegativeInfinity(total)) return (double.NegativeInfinity, Resources.Messages.aW());

            // Backtrack to reconstruct the optimal sequence
            int[] result = new int[length];
            Array.Fill(result, -1);
            int current = last, currentIndex = lastBest;
            // Reaching position 0 through a blank sets current to −1 and ends the walk.
            for (int step = steps - 1; step >= 0 && current >= 0; step--) {
                if (inBlank) {
                    // True means the step before was spent emitting that position's top candidate.
                    if (leftEmitted[step][current]) {
                        inBlank = false;
                        currentIndex = bestEmitted[step][current];
                    }
                } else {
                    result[current] = candidates[current][currentIndex];
                    int source = origins[step][current][currentIndex];
                    if (source == -2) { current--; inBlank = true; }
                    else if (source >= 0) { current--; currentIndex = source; }
                }
            }

            // Any position the backtrack left at −1 makes the run count as unmatched.
            return result.Any(static index => index < 0) ? (double.NegativeInfinity, Resources.Messages.aW()) : (total, new string(result.Select(index => alphabet[index]).ToArray()));
        }
    }
}
