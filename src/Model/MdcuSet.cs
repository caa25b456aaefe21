/*
 * Provides three growable array-backed collections indexed by int. MdcuSet stores values only
 * through its setter, MdcuAutoSet creates a new T on the first read of any slot, and
 * MdcuAutoSignedSet splits signed indexes between two auto sets and remembers the smallest and
 * largest index ever read. Enumeration of the first two runs from 0 to Count - 1 and skips null
 * slots.
 */
using System;
using System.Collections.Generic;

namespace MdcuCompanion.Model
{
	/// <summary>
	/// A potentially sparse set defined by x &gt; 0. Set can be in uninitialized state {x == 0}.
	/// </summary>
	public sealed class MdcuSet<T>
		: IEnumerable<T>
		where T : new()
	{
		T[] m_array = new T[1];
		int m_count;
		
		public int Count { get { return m_count; } }
		public T this[int index]
		{
			get
			{
				var req = index + 1;
				// Reading grows the array but never raises Count, so a read past the end returns
				// default(T) without making the slot part of the enumeration.
				EnsureCapacity(req);
				
				return m_array[index];
			}
			set
			{
				var req = index + 1;
				EnsureCapacity(req);
				
				m_array[index] = value;
				if (m_count < req)
					m_count = req;
			}
		}
		public void EnsureCapacity(int count)
		{
			// Capacity becomes double the requested size: asking for index 5 needs 6 slots and
			// resizes to 12, so sequential growth resizes rarely.
			if (m_array.Length < count)
				Array.Resize(ref m_array, (count << 1));
		}
		public IEnumerable<T> Reverse()
		{
			for (int i = m_count - 1; i >= 0; --i)
			{
				var result = m_array[i];
				if (null != result)
					yield return result;
			}
		}
		public IEnumerable<T> Enumerate()
		{
			for (int i = 0; i < m_count; ++i)
			{
				var result = m_array[i];
				if (null != result)
					yield return result;
			}
		}
		public IEnumerator<T> GetEnumerator()
		{
			return Enumerate().GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return Enumerate().GetEnumerator();
		}
	}
	
	/// <summary>
	/// A set defined by x &gt; 0, that automatically initializes all items up to demanded index.
	/// </summary>
	public sealed class MdcuAutoSet<T>
		: IEnumerable<T>
		where T : new()
	{
		T[] m_array = new T[1];
		int m_count;
		
		public int Count { get { return m_count; } }
		public T this[int index]
		{
			get
			{
				int req = index + 1;
				EnsureCapacity(req);
				
				var item = m_array[index];
				// Every read fills a missing slot with a new T and extends Count to cover it;
				// reading index 4 on an empty set leaves slots 0 to 3 unset, and Enumerate skips
				// them if they are null.
				if (null == item)
				{
					item = new T();
					m_array[index] = item;
				}
				if (m_count < req)
					m_count = req;
				return item;
			}
		}
		public void EnsureCapacity(int count)
		{
			if (m_array.Length < count)
				Array.Resize(ref m_array, (count << 1));
		}
		public IEnumerable<T> Reverse()
		{
			for (int i = m_count - 1; i >= 0; --i)
			{
				var result = m_array[i];
				if (null != result)
					yield return result;
			}
		}
		public IEnumerable<T> Enumerate()
		{
			for (int i = 0; i < m_count; ++i)
			{
				var result = m_array[i];
				if (null != result)
					yield return result;
			}
		}
		public IEnumerator<T> GetEnumerator()
		{
			return Enumerate().GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return Enumerate().GetEnumerator();
		}
	}
	
	public sealed class MdcuAutoSignedSet<T>
		: IEnumerable<T>
		where T : new()
	{
		readonly MdcuAutoSet<T> m_negativeNumbers = new MdcuAutoSet<T>();
		readonly MdcuAutoSet<T> m_positiveNumbers = new MdcuAutoSet<T>();
		int m_min = int.MaxValue, m_max = int.MinValue;
		
		public int Min { get { return m_min; } }
		public int Max { get { return m_max; } }
		public int Count { get { return m_positiveNumbers.Count + m_negativeNumbers.Count; } }
		
		public T this[int index]
		{
			get
			{
				m_min = Math.Min(m_min, index);
				m_max = Math.Max(m_max, index);
				// Negative indexes are stored from zero in the second set: -1 maps to slot 0 and
				// -3 to slot 2.
				if (index >= 0)
					return m_positiveNumbers[index];
				else
					return m_negativeNumbers[(-index) - 1];
			}
		}
		public IEnumerable<T> Enumerate()
		{
			if (0 != Count)
			{
				// Walks every index between the recorded bounds through the indexer, so gaps are
				// created on the fly; after reading -3 and 5 it yields nine items.
				for (int i = m_min; i <= m_max; ++i)
					yield return this[i];
			}
		}
		public IEnumerator<T> GetEnumerator()
		{
			return Enumerate().GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return Enumerate().GetEnumerator();
		}
	}
}
