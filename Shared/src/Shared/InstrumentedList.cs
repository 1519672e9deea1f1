/*
 * Wraps a List<T> so that items entering through Add, Insert and the indexer setter, and items
 * leaving through the indexer getter, FindAll and FindLast, are clones, so callers do not share
 * those objects with the list. Find(Predicate), GetEnumerator and the index lookups hand out the
 * stored objects themselves. String lookups depend on T.Equals accepting a string key, as Computer
 * and Group do.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Shared;

namespace Shared
{
	[Serializable]
	public class InstrumentedList<T>
		where T: System.ICloneable, ConfigObject
	{
		private List<T> list=new List<T>();

		public int Count
		{
			get {return list.Count;}
		}

		[Obsolete("Use Find(String) or Find(Predicate<T> match) for that")]
		public T this[int index] 
		{
			get
			{
				return (T)list[index].Clone();
			}
			set
			{
				list[index] = (T)value.Clone();
			}
		}
		
		public void Add(T item)
		{
			// Contains uses T.Equals, so an item whose key matches a stored one is dropped without
			// notice; for Computer, a second entry with the same MAC is ignored.
			if (list.Contains(item))
				return;
			list.Add((T)item.Clone());
		}
		
		/// <summary>
		/// The BinarySearch results only make sense if the list is already sorted by the same
		/// comparer; nothing in this class sorts it.
		/// </summary>
		public int BinarySearch(T item)
		{
			return list.BinarySearch(item);
		}
		
		public int BinarySearch(T item, IComparer<T> comparer)
		{
			return list.BinarySearch(item, comparer);
		}
	
		public int BinarySearch(int index, int count, T item, IComparer<T> comparer)
		{
			return list.BinarySearch(index, count, item, comparer);
		}
		
		public bool Contains(T item)
		{
			return list.Contains(item);
		}

		public bool Contains(string key)
		{
			return Exists(key);
		}

		public bool Exists(Predicate<T> match)
		{
			return list.Exists(match);
		}

		public bool Exists(string match)
		{
			// Calls each item's Equals with the string, so what matches is decided by T; Computer
			// and Group compare it with their key.
			return (list.Exists(delegate(T i) { return i.Equals(match); }));
		}

		public T Find(Predicate<T> match)
		{
			return list.Find(match);
		}

		public T Find(string match)
		{
			// Returns the stored instance, not a clone, so changes to it alter the list's entry;
			// VolleConfig relies on this to add computers to a group it finds by name.
			return (list.Find(delegate(T i) { return i.Equals(match); }));
		}

		public List<T> FindAll(Predicate<T> match)
		{
			List<T> oldList = list.FindAll(match);
			List<T> newList = new List<T>();
			foreach (T t in oldList)
				newList.Add((T)t.Clone());
			return newList;
		}

		public int FindIndex(Predicate<T> match)
		{
			return list.FindIndex(match);
		}

		public int FindIndex(int startIndex, Predicate<T> match)
		{
			return list.FindIndex(startIndex, match);
		}

		public int FindIndex(int startIndex, int count, Predicate<T> match)
		{
			return list.FindIndex(startIndex, count, match);
		}

		public T FindLast(Predicate<T> match)
		{
			T t = list.FindLast(match);
			// For these reference types a missing match comes back as null, which is returned
			// without calling Clone on it.
			if (t == null)
				return t;
			return (T)t.Clone();
		}

		public int FindLastIndex(Predicate<T> match)
		{
			return list.FindLastIndex(match);
		}

		public int FindLastIndex(int startIndex, Predicate<T> match)
		{
			return list.FindLastIndex(startIndex, match);
		}

		public int FindLastIndex(int startIndex, int count, Predicate<T> match)
		{
			return list.FindLastIndex(startIndex, count, match);
		}

		/// <summary>
		/// Returning the List enumerator lets foreach run over this class; it yields the stored
		/// objects, and changing the list during enumeration makes it throw.
		/// </summary>
		public List<T>.Enumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}
		
		public int IndexOf(T item)
		{
			return list.IndexOf(item);
		}
		
		public int IndexOf(T item, int index)
		{
			return list.IndexOf(item, index);
		}
		
		public int IndexOf(T item, int index, int count)
		{
			return list.IndexOf(item, index, count);
		}
	
		public void Insert(int index, T item)
		{
			list.Insert(index, (T)item.Clone());
		}

		public int LastIndexOf(T item)
		{
			return list.LastIndexOf(item);
		}
		
		public int LastIndexOf(T item, int index)
		{
			return list.LastIndexOf(item, index);
		}
		public int LastIndexOf(T item, int index, int count)
		{
			return list.LastIndexOf(item, index, count);
		}
		
		
		public bool Remove(T item)
		{
			// Remove matches by T.Equals, so a clone or any item with the same key removes the
			// stored entry.
			return list.Remove(item);
		}

		public void RemoveAt(int index)
		{
			list.RemoveAt(index);
		}
	}
}
