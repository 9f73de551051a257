/*
 * Drives a shown Form1 through reflection: each dump goes through a temporary file to the private
 * OpenFile, rows are clicked by focusing and then selecting them, and the list views and label are
 * read back. The upper list has one row per type, plus " -" and ID rows under the expanded type.
 * The lower list shows an object's referrers, the object itself and what it refers to.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MemoryMap.Tests
{
	public class Form1Tests : System.IDisposable
	{
		/// <summary>
		/// Sorted by total, the types come out as Node 50, Page 30, then Hashtable with 2 + 3 = 5
		/// over two objects, averaging 2 by integer division.
		/// </summary>
		static readonly string TwoHeaps = Dumps.Map(
			Dumps.Heap("gc",
				Dumps.Object("1", "System.Collections.Hashtable", 2, "3"),
				Dumps.Object("2", "Page", 30, "1")),
			Dumps.Heap("native",
				Dumps.Object("3", "Node", 50),
				Dumps.Object("4", "System.Collections.Hashtable", 3)));

		readonly Form1 form = new Form1();

		public Form1Tests()
		{
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
		}

		T Get<T>(string name)
		{
			// Reads a private field by name, so renaming a designer field breaks these tests.
			return (T) typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		ListView Upper { get { return Get<ListView>("listView1"); } }
		ListView Lower { get { return Get<ListView>("listView2"); } }

		void Open(string xml)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, xml);
			typeof(Form1).GetMethod("OpenFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] {path});
			// The file is deleted as soon as OpenFile returns, so the form must have finished
			// reading it by then.
			File.Delete(path);
		}

		static void Click(ListViewItem item)
		{
			// Focus is set before selection because following a reference depends on the focused
			// row, as the reference test's last assertion shows.
			item.Focused = true;
			item.Selected = true;
		}

		static string[] Row(ListViewItem item)
		{
			return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
		}

		static string[] Column(ListView list, int column)
		{
			return list.Items.Cast<ListViewItem>().Select(i => i.SubItems.Count > column ? i.SubItems[column].Text : "").ToArray();
		}

		[Fact]
		public void OpeningADumpListsTypesLargestTotalFirst()
		{
			Open(TwoHeaps);
			Assert.Equal(new[] {"Node", "50", "1", "50"}, Row(Upper.Items[0]));
			Assert.Equal(new[] {"Page", "30", "1", "30"}, Row(Upper.Items[1]));
			Assert.Equal(new[] {"Hashtable", "5", "2", "2"}, Row(Upper.Items[2]));
		}

		[Fact]
		public void SelectingATypeExpandsItAndAnotherTypeCollapsesIt()
		{
			Open(TwoHeaps);
			Click(Upper.Items[2]);
			// Hashtable's objects appear under its row, largest first: 4 (size 3), then 1 (size
			// 2).
			Assert.Equal(new[] {"Node", "Page", "Hashtable", " -4", " -1"}, Column(Upper, 0));
			Assert.Equal("3", Upper.Items[3].SubItems[1].Text);

			Click(Upper.Items[0]);
			Assert.Equal(new[] {"Node", " -3", "Page", "Hashtable"}, Column(Upper, 0));
		}

		[Fact]
		public void SelectingAnObjectShowsItsReferencesAndPathToRoot()
		{
			Open(TwoHeaps);
			Click(Upper.Items[2]);
			Click(Upper.Items[4]);
			Assert.Equal(new[] {"Page", "", ""}, Column(Lower, 0));
			Assert.Equal(new[] {"Hashtable", "(1)", "2 bytes"}, Column(Lower, 1));
			Assert.Equal(new[] {"Node", "", ""}, Column(Lower, 2));
			Assert.Equal("Page\nHashtable\n", Get<Label>("label1").Text);
		}

		[Theory]
		[InlineData(300, "Node", "3")]
		[InlineData(10, "Page", "2")]
		public void PressingAReferenceColumnFollowsThatReference(int x, string type, string id)
		{
			Open(TwoHeaps);
			Click(Upper.Items[2]);
			Click(Upper.Items[4]);
			// An x of 300 lands in the right-hand refers-to column and 10 in the left-hand
			// referrers column, which picks the reference that the next row click follows.
			typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(Lower, new object[] {new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0)});
			Click(Lower.Items[0]);
			Assert.Equal(" -" + id, Upper.FocusedItem.Text);
			Assert.Equal(type, Lower.Items[0].SubItems[1].Text);
			Assert.Equal("(" + id + ")", Lower.Items[1].SubItems[1].Text);

			// The rebuilt rows have no focused row, so selecting one follows nothing.
			Lower.Items[2].Selected = true;
			Assert.Equal(" -" + id, Upper.FocusedItem.Text);
		}

		[Fact]
		public void OpeningAnotherDumpAfterExpandingStartsAfresh()
		{
			Open(TwoHeaps);
			Click(Upper.Items[1]);
			Click(Upper.Items[2]);
			Open(Dumps.Map(Dumps.Heap("gc", Dumps.Object("5", "A", 9), Dumps.Object("6", "B", 1))));
			Assert.Equal("", Get<Label>("label1").Text);

			Click(Upper.Items[0]);
			Assert.Equal(new[] {"A", " -5", "B"}, Column(Upper, 0));
		}
	}
}
