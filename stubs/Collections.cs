// Stand-in for the ERP host's X++ runtime: the Set and Map collection classes, written from the
// script's calls. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Dynamics.Ax.Xpp
{
	public enum Types
	{
		String,
		Integer,
		Container
	}

	// Orders numbers by value, strings without regard to case and containers element by element.
	internal class ValueComparer : IComparer<object>
	{
		internal static readonly ValueComparer Instance = new ValueComparer();

		public int Compare(object left, object right)
		{
			if (left is object[] a && right is object[] b)
			{
				int result = a.Zip(b, Compare).FirstOrDefault(c => c != 0);
				return result != 0 ? result : a.Length.CompareTo(b.Length);
			}
			if (left is string || right is string)
			{
				return string.Compare(PredefinedFunctions.Text(left), PredefinedFunctions.Text(right), StringComparison.OrdinalIgnoreCase);
			}
			return Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));
		}
	}

	public class Set
	{
		private readonly SortedSet<object> values = new SortedSet<object>(ValueComparer.Instance);

		/// <summary>
		/// The type argument is ignored in this stub, so values of any type share one set ordered
		/// by ValueComparer. In X++, a Set holds only values of its declared type.
		/// </summary>
		public Set(Types type)
		{
		}

		public void add(object value)
		{
			values.Add(value);
		}

		public int elements()
		{
			return values.Count;
		}

		public SetEnumerator getEnumerator()
		{
			return new SetEnumerator(values.ToList());
		}
	}

	public class SetEnumerator
	{
		private readonly List<object> elements;
		private int position = -1;

		internal SetEnumerator(List<object> elements)
		{
			this.elements = elements;
		}

		public bool Movenext()
		{
			position++;
			return position < elements.Count;
		}

		public object Current()
		{
			return elements[position];
		}
	}

	public class Map
	{
		private readonly SortedDictionary<object, object> pairs = new SortedDictionary<object, object>(ValueComparer.Instance);

		public Map(Types keyType, Types valueType)
		{
		}

		public void insert(object key, object value)
		{
			pairs[key] = value;
		}

		public bool exists(object key)
		{
			return pairs.ContainsKey(key);
		}

		public object lookup(object key)
		{
			return pairs[key];
		}
	}
}
