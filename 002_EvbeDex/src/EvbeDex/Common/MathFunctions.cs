using System;

namespace EvbeDex.Common
{
    public class MathFunctions
    {
        private MathFunctions() { }

        /// <summary>
        /// Divides by 1024 and rounds to one decimal; e.g. 1536 gives 1.5. Math.Round rounds halves
        /// to even.
        /// </summary>
        public static double BytesToKBytes(long val)
        {
            return Math.Round(val / 1024d, 1);
        }
		public static double BytesToKBytes(double val)
		{
			return Math.Round(val / 1024, 1);
		}

        public static double BytesToMBytes(long val)
        {
            // 1048576 is 1024 * 1024; e.g. 3145728 bytes gives 3.0.
            return Math.Round(val / 1048576d, 1);
        }
		public static double BytesToMBytes(double val)
		{
			return Math.Round(val / 1048576L, 1);
		}

		public static double BytesToGBytes(long val)
		{
			// 1073741824 is 1024 * 1024 * 1024.
			return Math.Round(val / 1073741824d, 1);
		}
		public static double BytesToGBytes(double val)
		{
			return Math.Round(val / 1073741824L, 1);
		}

		/// <summary> Force a value to be in a specified range </summary>
		/// <param name="v1">The value</param>
		/// <param name="min">The minimum</param>
		/// <param name="max">The maximum</param>
		/// <returns>The value forced to be in the specified range</returns>
		/// <example>x = ForceBetween(9, 3, 7);     //  x = 7</example>
		/// <example>x = ForceBetween(2, 14, 70);   //  x = 14</example>
		/// <example>x = ForceBetween(45, 20, 62);  //  x = 45</example>
		public static int ForceBetween(int v1, int min, int max)
		{
			// When min is greater than max, this returns min.
			return Math.Max(min, Math.Min(max, v1));
		}
    }
}
