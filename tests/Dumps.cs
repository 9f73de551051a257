/*
 * Builds memory-map XML strings by nesting calls (Object inside Heap inside Map). Load parses the
 * finished text through MemoryDump from an in-memory UTF-8 stream, so tests need no files.
 */
using System.IO;
using System.Text;

namespace MemoryMap.Tests
{
	/// <summary>
	/// Builds small dumps in the XML shape MemoryDump reads.
	/// </summary>
	static class Dumps
	{
		public static string Object(string id, string type, int size, params string[] references)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<object><ID>" + id + "</ID><type>" + type + "</type><size>" + size + "</size>");
			// Every object gets the same single-frame call stack, so objects differ only in ID,
			// type, size and references.
			sb.Append("<callstack><frame><method>Alloc</method><class>Heap</class></frame></callstack><references>");
			foreach (string reference in references)
				sb.Append("<reference>" + reference + "</reference>");
			return sb.Append("</references></object>").ToString();
		}

		public static string Heap(string name, params string[] objects)
		{
			return "<heap><name>" + name + "</name>" + string.Concat(objects) + "</heap>";
		}

		public static string Map(params string[] heaps)
		{
			return "<memorymap>" + string.Concat(heaps) + "</memorymap>";
		}

		public static MemoryDump Load(string xml)
		{
			return new MemoryDump(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
		}
	}
}
