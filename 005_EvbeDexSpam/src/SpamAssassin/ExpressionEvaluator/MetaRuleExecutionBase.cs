/*
 * Provides the abstract base that a compiled meta rule derives from, whose Execute returns an int,
 * and MetaValue, the integer wrapper that the expression's arithmetic, comparisons and logic run
 * on.
 */
namespace EvbeDex.Spam.SpamAssassin.ExpressionEvaluator
{
	public abstract class MetaRuleExecutionBase
	{
		public abstract int Execute();
	}

	/// <summary>
	/// A number in a compiled meta-rule expression, with the operators as SpamAssassin's meta rules
	/// read them: a comparison or ! gives 1 or 0, and &amp;&amp; and || give the operand that decides,
	/// so "(A + B > 1) &amp;&amp; !C" mixes sums, comparisons and logic.
	/// </summary>
	public struct MetaValue
	{
		private readonly int value;

		private MetaValue(int value)
		{
			this.value = value;
		}

		public static implicit operator MetaValue(int value) { return new MetaValue(value); }
		public static explicit operator int(MetaValue value) { return value.value; }
		/// <summary>
		/// With true, false, &amp; and |, C# compiles &amp;&amp; and || on MetaValue. a &amp;&amp;
		/// b is false(a) ? a : a &amp; b, so 0 &amp;&amp; X gives 0 without evaluating X, and 3 ||
		/// X gives 3 without evaluating X.
		/// </summary>
		public static bool operator true(MetaValue a) { return a.value != 0; }
		public static bool operator false(MetaValue a) { return a.value == 0; }
		public static MetaValue operator &(MetaValue a, MetaValue b) { return a.value == 0 ? a : b; }
		public static MetaValue operator |(MetaValue a, MetaValue b) { return a.value != 0 ? a : b; }
		/// <summary>
		/// !0 gives 1, and any nonzero value, such as !7, gives 0.
		/// </summary>
		public static MetaValue operator !(MetaValue a) { return a.value == 0 ? 1 : 0; }
		public static MetaValue operator +(MetaValue a, MetaValue b) { return a.value + b.value; }
		public static MetaValue operator -(MetaValue a, MetaValue b) { return a.value - b.value; }
		public static MetaValue operator *(MetaValue a, MetaValue b) { return a.value * b.value; }
		/// <summary>
		/// Integer division truncates toward zero, so 7 / 2 gives 3. A zero divisor throws
		/// DivideByZeroException.
		/// </summary>
		public static MetaValue operator /(MetaValue a, MetaValue b) { return a.value / b.value; }
		public static MetaValue operator >(MetaValue a, MetaValue b) { return a.value > b.value ? 1 : 0; }
		public static MetaValue operator <(MetaValue a, MetaValue b) { return a.value < b.value ? 1 : 0; }
		public static MetaValue operator >=(MetaValue a, MetaValue b) { return a.value >= b.value ? 1 : 0; }
		public static MetaValue operator <=(MetaValue a, MetaValue b) { return a.value <= b.value ? 1 : 0; }
		/// <summary>
		/// == and != return a MetaValue of 1 or 0 rather than bool, so value equality as a bool
		/// comes only from Equals.
		/// </summary>
		public static MetaValue operator ==(MetaValue a, MetaValue b) { return a.value == b.value ? 1 : 0; }
		public static MetaValue operator !=(MetaValue a, MetaValue b) { return a.value != b.value ? 1 : 0; }
		public override bool Equals(object other) { return other is MetaValue && ((MetaValue)other).value == value; }
		/// <summary>
		/// Equal values always give equal hash codes because the hash is the value itself.
		/// </summary>
		public override int GetHashCode() { return value; }
	}
}
