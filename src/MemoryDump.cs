/*
 * Deserializes a memory map of heaps and their objects from XML, then builds tables keyed by ID
 * and by type. Each type group keeps its total size, average size and allocations sorted by size.
 * Reference IDs are resolved into links in both directions, and callers can ask for a chain of
 * referrers that runs from a root down to any allocation. Leading namespace prefixes are stripped
 * from type names before grouping, so types that differ only in those prefixes are merged.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;


namespace MemoryMap
{
	public class MemoryDump
	{
		[XmlRoot("memorymap")]
		public class Allocations
		{
			[XmlElement("heap")]
			public Heap[] Heaps;
		}

		public class Heap
		{
			[XmlElement("name")]
			public string Name;

			[XmlElement("object")]
			public Allocation[] data;
		}

		public class AllocationByType : IComparable
		{
			public string Type;
			public int TotalSize;
			public int AverageSize;
			public ArrayList Allocations = new ArrayList();

			/// <summary>
			/// The comparison is reversed, so sorting gives descending TotalSize. A non-group
			/// object returns -1.
			/// </summary>
			public int CompareTo(object o)
			{
				AllocationByType abt = o as AllocationByType;
				if (abt == null)
					return -1;
				return abt.TotalSize.CompareTo(TotalSize);
			}
		}

		public class Frame
		{
			[XmlElement("method")]
			public string Method;
			[XmlElement("class")]
			public string Type;
		}

		public class Allocation : IComparable
		{
			/// <summary>
			/// A root is any allocation that no other allocation in this dump refers to, based only
			/// on references that resolved.
			/// </summary>
			public bool IsRoot
			{
				get {return (ReferredBy.Count == 0);}
			}
			public bool IsLeaf
			{
				get {return (RefersTo.Count == 0);}
			}

			[XmlElement("ID")]
			public string ID;
			[XmlElement("type")]
			public string Type;
			[XmlElement("size")]
			public int Size;
			[XmlArray("callstack"), XmlArrayItem("frame")]
			public Frame[] Frames;
			[XmlArray("references"), XmlArrayItem("reference")]
			public string[] References;

			/// <summary>
			/// Filled by Initialize from the References IDs, not from the XML.
			/// </summary>
			[XmlIgnore]
			public ArrayList ReferredBy = new ArrayList();
			[XmlIgnore]
			public ArrayList RefersTo = new ArrayList();

			/// <summary>
			/// Visit mark for FindRoot; it keeps cycles from recursing forever.
			/// </summary>
			[XmlIgnore]
			public bool fMark;

			/// <summary>
			/// Parent pointer used by the breadth-first search, pointing one step toward the
			/// queried allocation. Non-null means the allocation has been visited.
			/// </summary>
			[XmlIgnore]
			public Allocation AllocationNext;
			

			public int CompareTo(object o)
			{
				Allocation a = o as Allocation;
				if (a == null)
					return -1;
				// Reversed comparison, so sorting gives descending Size.
				return a.Size.CompareTo(Size);
			}
		}

		public Allocations m_allocations;
		public Hashtable m_allocationByID;
		public Hashtable m_allocationByType;

		public AllocationByType GetAllocationByType(string type)
		{
			return (AllocationByType) m_allocationByType[type];
		}

		private void TrimTypeHelper(ref string type, string s)
		{
			if (type.StartsWith(s))
				type = type.Remove(0, s.Length);
		}
		/// <summary>
		/// Prefixes are stripped once each, in this order. "System.Collections.X" loses "System."
		/// and then "Collections.", leaving "X". With the last two calls swapped it would end as
		/// "Collections.X".
		/// </summary>
		private void TrimType(ref string type)
		{
			TrimTypeHelper(ref type, "Microsoft.");
			TrimTypeHelper(ref type, "WebWatchApp.");
			TrimTypeHelper(ref type, "WebWatch.");
			TrimTypeHelper(ref type, "PELEMENT_TYPE");
			TrimTypeHelper(ref type, "System.");
			TrimTypeHelper(ref type, "Collections.");
		}
		/// <summary>
		/// Two passes are needed because a reference can name an allocation that appears later.
		/// Every ID must be indexed before any link is made. A duplicate ID overwrites the earlier
		/// entry in the ID table, but both stay in their type group. References whose ID is not in
		/// the table are skipped.
		/// </summary>
		private void Initialize()
		{
			m_allocationByID = new Hashtable();
			m_allocationByType = new Hashtable();
			
			foreach (Heap heap in m_allocations.Heaps)
			{
				foreach (Allocation allocation in heap.data) 
				{
					TrimType(ref allocation.Type);
					m_allocationByID[allocation.ID] = allocation;

					AllocationByType abt = (AllocationByType) m_allocationByType[allocation.Type];
					if (abt == null)
					{
						abt = new AllocationByType();
						abt.Type = allocation.Type;
						m_allocationByType[allocation.Type] = abt;
					}
					abt.Allocations.Add(allocation);
					abt.TotalSize += allocation.Size;
					// Integer average, recomputed after each add. Example: sizes 10 and 15 give
					// 25/2 = 12.
					abt.AverageSize = abt.TotalSize / abt.Allocations.Count;
				}
			}

			foreach (AllocationByType abt in m_allocationByType.Values)
				abt.Allocations.Sort();

			foreach (Heap heap in m_allocations.Heaps)
			{
				foreach (Allocation allocation in heap.data) 
					if (allocation.References != null)
						foreach (String s in allocation.References)
						{
							Allocation refer = (Allocation) m_allocationByID[s];
							if (refer == null)
								continue;
							refer.ReferredBy.Add(allocation);
							allocation.RefersTo.Add(refer);
						}
			}
		}
		
		public MemoryDump(Stream s)
		{
			try 
			{
				XmlSerializer x = new XmlSerializer(typeof(Allocations));
				XmlTextReader reader = new XmlTextReader(new StreamReader(s));
				// With no resolver, no external resources are fetched while reading.
				reader.XmlResolver = null;
				m_allocations = (Allocations) x.Deserialize(reader);
				Initialize();
			}
			catch (Exception e) 
			{
				// Fail
				Console.WriteLine (e.Message);
				// After a failure, the tables stay null and the error is only written to the
				// console.
				return;
			}
		}

		/// <summary>
		/// Depth-first search through referrers. On success, the stack holds the path with the
		/// starting allocation at the bottom and a root at the top. On a dead end, the allocation
		/// is popped.
		/// </summary>
		private bool FindRoot(Allocation allocation, Stack stack)
		{
			if (allocation.fMark)
				return false;
			allocation.fMark = true;
			stack.Push(allocation);

			if (allocation.IsRoot)
				return true;
			
			foreach (Allocation pred in allocation.ReferredBy)
				if (FindRoot(pred, stack))
					return true;
			stack.Pop();
			
			return false;
		}

		/// <summary>
		/// Breadth-first search through ReferredBy, which finds the shortest referrer chain to a
		/// root. Example: A is referred to by B, and B by root R. Then B.AllocationNext is A and
		/// R.AllocationNext is B, so the result is R, B, A. If no root is reachable, the chain
		/// starts from the last allocation dequeued.
		/// </summary>
		public Allocation[] WhyTheFuckIsThisAllocationAround(Allocation allocation)
		{
			Queue queue = new Queue();
			
			foreach (Allocation alloc in m_allocationByID.Values)
				alloc.AllocationNext = null;

			Allocation terminal = allocation;
			// The self-link marks the start as visited so no cycle enqueues it again.
			terminal.AllocationNext = terminal;

			// Why is it around?
			queue.Enqueue(allocation);
		
			while (queue.Count > 0)
			{
				allocation = (Allocation) queue.Dequeue();
				if (allocation.IsRoot)
				{
					break;
				}

				foreach (Allocation pred in allocation.ReferredBy)
				{
					if (pred.AllocationNext != null)
						continue;
					pred.AllocationNext = allocation;
					queue.Enqueue(pred);
				}
			}
			// Cleared so that the walk below ends at the queried allocation.
			terminal.AllocationNext = null;

			ArrayList al = new ArrayList();
			for (; allocation != null; allocation = allocation.AllocationNext)
				al.Add(allocation);

			return (Allocation[]) al.ToArray(typeof(Allocation));
		}
	}
}
