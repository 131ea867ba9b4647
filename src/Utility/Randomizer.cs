using System;

namespace Shared.Utility
{
    public static class Randomizer
    {
        /// <summary>
        /// Fisher–Yates shuffle in place. The index can equal len, so an item may stay where it is.
        /// Arrays of length 0 or 1 are left unchanged.
        /// </summary>
        public static void Randomize<T>(T[] items) {
            Random rand = new System.Random ();
            
            // For each spot in the array, pick
            // a random item to swap into that spot.
            var len = items.Length;
            while (len > 1) {
                len--;
                int i = rand.Next(len + 1);
                var item = items[i];
                items [i] = items [len];
                items [len] = item;
            }
        }    
    }
}
