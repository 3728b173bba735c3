using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EvbeDex.Common
{
	/// <summary>
	/// Generic sorter that takes a generic list and uses comparison functions to sort the list
	/// </summary>
	/// <typeparam name="T">Type of items in list to sort</typeparam>
	public class GenericSorter<T> : IComparer<T>
	{
		/// <summary>
		/// Holds the full comparers; the constructor that is not used leaves its set empty so
		/// Compare can walk both loops without null checks.
		/// </summary>
		private EvbeDexFunc<T, T, int>[] CompareRoutines = null;
		private EvbeDexFunc<T, IComparable>[] CompareRoutinesSimple = null;
		/// <summary>
		/// Shared zero-length arrays stand in for null or empty arguments, so an instance with no
		/// routines compares every pair as 0.
		/// </summary>
		private static EvbeDexFunc<T, T, int>[] EmptySet = new EvbeDexFunc<T, T, int>[0];
		private static EvbeDexFunc<T, IComparable>[] EmptySetSimple = new EvbeDexFunc<T, IComparable>[0];

		/// <summary>
		/// Construct a new sorter that uses the given comparison functions
		/// </summary>
		/// <param name="compareItems">Comparison functions used by this sorter</param>
		public GenericSorter(params EvbeDexFunc<T, T, int>[] compareItems)
		{
			// A null params array or one with no items both fall back to the shared empty set.
			if (compareItems == null || compareItems.Length == 0)
				this.CompareRoutines = EmptySet;
			else
				this.CompareRoutines = compareItems;

			this.CompareRoutinesSimple = EmptySetSimple;
		}

		/// <summary>
		/// Construct a new simple sorter that uses the given simple comparison functions
		/// </summary>
		/// <remarks>
		/// Simple comparisons take a comparable property and sort on it directly instead of using a compatible
		/// sort function that returns -1, 0 or 1.
		/// </remarks>
		/// <param name="compareItems">Comparison functions used by this sorter</param>
		public GenericSorter(params EvbeDexFunc<T, IComparable>[] compareItems)
		{
			if (compareItems == null || compareItems.Length == 0)
				this.CompareRoutinesSimple = EmptySetSimple;
			else
				this.CompareRoutinesSimple = compareItems;

			this.CompareRoutines = EmptySet;
		}

		#region IComparer<T> Members

		/// <summary>
		/// Compare two items to determine which belongs first in the order in reference to the other, using the specified
		/// comparison functions (at construct time) in order until one of them finds a difference
		/// </summary>
		/// <param name="x">First item to use in comparison</param>
		/// <param name="y">Second item to use in comparison</param>
		/// <returns>Returns a negative value if x should come before y, 0 if no difference found, or a positive value if x should come after y</returns>
		public int Compare(T x, T y)
		{
			int ret = 0;
			// Routines run in the order given; a later one only breaks ties left by every earlier
			// one.
			foreach (EvbeDexFunc<T, T, int> f in this.CompareRoutines)
			{
				ret = f(x, y);
				if (ret != 0) break;
			}

			// Only one of the two arrays is ever non-empty, so this loop never overrides a result
			// from the first loop.
			foreach (EvbeDexFunc<T, IComparable> f in CompareRoutinesSimple)
			{
				// Each key function runs twice per comparison; a null from f(x) throws here rather
				// than sorting first or last.
				ret = f(x).CompareTo(f(y));
				if (ret != 0) break;
			}

			return ret;
		}

		#endregion
	}
}
