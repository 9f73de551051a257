/*
 * Loads small dumps through Dumps and checks MemoryDump's tables directly. The tests cover type
 * totals and ordering, links between objects by ID in both directions, null tables for XML of
 * another shape, and the shortest chain of referrers returned for an object.
 */
using System.Linq;
using Xunit;

namespace MemoryMap.Tests
{
	public class MemoryDumpTests
	{
		[Fact]
		public void LoadingTotalsTypesAndLinksReferencesBothWays()
		{
			MemoryDump dump = Dumps.Load(Dumps.Map(
				Dumps.Heap("gc",
					Dumps.Object("1", "System.Collections.Hashtable", 2, "3", "99"),
					Dumps.Object("2", "Microsoft.WebWatch.Page", 4, "1")),
				Dumps.Heap("native",
					Dumps.Object("3", "System.Collections.Hashtable", 5),
					Dumps.Object("4", "System.Collections.Hashtable", 3))));

			MemoryDump.AllocationByType table = dump.GetAllocationByType("Hashtable");
			Assert.Equal(10, table.TotalSize);
			// Sizes 5, 3 and 2 total 10 and average 3 by integer division, and the allocations are
			// listed by size, largest first.
			Assert.Equal(3, table.AverageSize);
			Assert.Equal(new[] {"3", "4", "1"}, table.Allocations.Cast<MemoryDump.Allocation>().Select(a => a.ID));
			Assert.Equal(4, dump.GetAllocationByType("Page").TotalSize);
			// Types group by the last dotted part of the name, so the two full Hashtable names
			// make one entry next to Page.
			Assert.Equal(2, dump.m_allocationByType.Count);

			MemoryDump.Allocation one = (MemoryDump.Allocation) dump.m_allocationByID["1"];
			MemoryDump.Allocation three = (MemoryDump.Allocation) dump.m_allocationByID["3"];
			Assert.Equal(new object[] {three}, one.RefersTo.ToArray());
			Assert.Equal(new object[] {one}, three.ReferredBy.ToArray());
			Assert.Equal(new object[] {dump.m_allocationByID["2"]}, one.ReferredBy.ToArray());
		}

		[Fact]
		public void XmlThatIsNotADumpLeavesTheTablesNull()
		{
			MemoryDump dump = Dumps.Load("<other><heap/></other>");
			Assert.Null(dump.m_allocationByID);
			Assert.Null(dump.m_allocationByType);
		}

		[Fact]
		public void PathToRootIsTheShortestChainOfReferrers()
		{
			// 1 -> 2 -> 3 -> 5 is longer than 4 -> 5; 6 and 7 refer only to each other.
			MemoryDump dump = Dumps.Load(Dumps.Map(
				Dumps.Heap("a",
					Dumps.Object("1", "A", 1, "2"),
					Dumps.Object("2", "B", 1, "3"),
					Dumps.Object("3", "C", 1, "5")),
				Dumps.Heap("b",
					Dumps.Object("4", "D", 1, "5"),
					Dumps.Object("5", "E", 1),
					Dumps.Object("6", "F", 1, "7"),
					Dumps.Object("7", "G", 1, "6"))));

			MemoryDump.Allocation five = (MemoryDump.Allocation) dump.m_allocationByID["5"];
			Assert.Equal(new[] {"4", "5"}, dump.WhyTheFuckIsThisAllocationAround(five).Select(a => a.ID));

			MemoryDump.Allocation six = (MemoryDump.Allocation) dump.m_allocationByID["6"];
			// In the cycle the chain runs 7, then 6, and stops there instead of looping.
			Assert.Equal(new[] {"7", "6"}, dump.WhyTheFuckIsThisAllocationAround(six).Select(a => a.ID));
		}
	}
}
