/*
 * Dice and shuffles: an injectable source, or a stream that is a pure function of a saved uint.
 */
using System;
using System.Collections.Generic;

namespace PribeTec.Core
{
    public interface IRandomSource
    {
        /// <summary>
        /// A value from 0 up to but not including maxExclusive.
        /// </summary>
        int Next(int maxExclusive);
    }

    public static class RandomStream
    {
        /// <summary>
        /// A PCG step: an LCG advance (which leaves 0) followed by an output permutation.
        /// </summary>
        private static uint Next(ref uint state, int maxExclusive)
        {
            state = state * 747796405u + 2891336453u;
            var word = ((state >> (int)((state >> 28) + 4)) ^ state) * 277803737u;
            return (uint)(((ulong)((word >> 22) ^ word) * (uint)maxExclusive) >> 32);
        }

        public static int Die(ref uint state) => (int)Next(ref state, 6) + 1;

        /// <summary>
        /// Fisher–Yates from the top index down.
        /// </summary>
        public static void Shuffle(List<string> cards, ref uint state)
        {
            for (var i = cards.Count - 1; i > 0; i--)
            {
                var other = (int)Next(ref state, i + 1);
                (cards[i], cards[other]) = (cards[other], cards[i]);
            }
        }
    }
}
