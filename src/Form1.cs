/*
 * Loads an XML memory dump and shows it in two linked lists and a label. The top list has one row
 * per type, sorted by total bytes; selecting a type row inserts that type's allocations as rows
 * beneath it, and selecting one of those rows fills the lower list and the label for that
 * allocation. Clicking a referrer or referent in the lower list jumps the top list to that
 * allocation. m_iSelectedIndex, m_currentAllocation and m_iColumn carry this navigation state
 * between the event handlers, and OpenFile resets them whenever a new dump is loaded.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;


namespace MemoryMap
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader columnHeaderType;
		private System.Windows.Forms.ColumnHeader columnHeaderTotalSize;
		private System.Windows.Forms.ColumnHeader columnHeaderAllocations;
		private System.Windows.Forms.ColumnHeader columnHeaderAvgSize;
		private MemoryDump m_memoryDump;
		private System.Windows.Forms.ListView listView2;
		private System.Windows.Forms.ColumnHeader columnHeaderReferences;
		private System.Windows.Forms.ColumnHeader columnHeaderObject;
		private System.Windows.Forms.ColumnHeader columnHeaderRefersTo;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Row in listView1 of the type whose allocations are expanded, or -1 if none. Rows
		/// m_iSelectedIndex+1 through m_iSelectedIndex+Count hold that type's allocations in the
		/// order of its Allocations list, so a row index minus m_iSelectedIndex minus 1 gives the
		/// allocation index.
		/// </summary>
		private int m_iSelectedIndex = -1; 
		/// <summary>
		/// Allocation shown in listView2. Row i of listView2 maps to ReferredBy[i] and RefersTo[i]
		/// of this allocation.
		/// </summary>
		private MemoryDump.Allocation m_currentAllocation = null;
		
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			OpenFile(@"c:\temp\memorymap.xml");
		}

		/// <summary>
		/// The sort uses AllocationByType.CompareTo, which orders by descending TotalSize. For
		/// example, totals 100, 400 and 250 are listed as 400, 250, 100. The caller must clear
		/// listView1 first.
		/// </summary>
		private void Initialize()
		{
			ArrayList arrayList = new ArrayList();
			
			foreach (MemoryDump.AllocationByType allocationByType in m_memoryDump.m_allocationByType.Values)
				arrayList.Add(allocationByType);
			arrayList.Sort();
			foreach (MemoryDump.AllocationByType allocationByType in arrayList) 
				listView1.Items.Add(new ListViewItem(new String[] {allocationByType.Type, allocationByType.TotalSize.ToString(), allocationByType.Allocations.Count.ToString(), allocationByType.AverageSize.ToString()}));
		}
																			  
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.listView1 = new System.Windows.Forms.ListView();
			this.columnHeaderType = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderTotalSize = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderAllocations = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderAvgSize = new System.Windows.Forms.ColumnHeader();
			this.listView2 = new System.Windows.Forms.ListView();
			this.columnHeaderReferences = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderObject = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderRefersTo = new System.Windows.Forms.ColumnHeader();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// listView1
			// 
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeaderType,
																						this.columnHeaderTotalSize,
																						this.columnHeaderAllocations,
																						this.columnHeaderAvgSize});
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.Location = new System.Drawing.Point(16, 8);
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(792, 336);
			this.listView1.TabIndex = 0;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
			// 
			// columnHeaderType
			// 
			this.columnHeaderType.Text = "Type";
			this.columnHeaderType.Width = 306;
			// 
			// columnHeaderTotalSize
			// 
			this.columnHeaderTotalSize.Text = "#bytes";
			this.columnHeaderTotalSize.Width = 53;
			// 
			// columnHeaderAllocations
			// 
			this.columnHeaderAllocations.Text = "#Allocations";
			this.columnHeaderAllocations.Width = 130;
			// 
			// columnHeaderAvgSize
			// 
			this.columnHeaderAvgSize.Text = "#bytes/Allocation";
			this.columnHeaderAvgSize.Width = 171;
			// 
			// listView2
			// 
			this.listView2.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeaderReferences,
																						this.columnHeaderObject,
																						this.columnHeaderRefersTo});
			this.listView2.FullRowSelect = true;
			this.listView2.Location = new System.Drawing.Point(16, 368);
			this.listView2.Name = "listView2";
			this.listView2.Size = new System.Drawing.Size(440, 296);
			this.listView2.TabIndex = 1;
			this.listView2.View = System.Windows.Forms.View.Details;
			this.listView2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnListView2MouseDown);
			this.listView2.SelectedIndexChanged += new System.EventHandler(this.listView2_SelectedIndexChanged);
			// 
			// columnHeaderReferences
			// 
			this.columnHeaderReferences.Text = "Referred By";
			this.columnHeaderReferences.Width = 135;
			// 
			// columnHeaderObject
			// 
			this.columnHeaderObject.Text = "Object";
			this.columnHeaderObject.Width = 144;
			// 
			// columnHeaderRefersTo
			// 
			this.columnHeaderRefersTo.Text = "Refers To";
			this.columnHeaderRefersTo.Width = 152;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem2});
			this.menuItem1.Text = "File";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "Open";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.SystemColors.Window;
			this.label1.Location = new System.Drawing.Point(472, 400);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(336, 256);
			this.label1.TabIndex = 2;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(512, 368);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(272, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "Path to Root";
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(824, 718);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.label2,
																		  this.label1,
																		  this.listView2,
																		  this.listView1});
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "Form1";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private MemoryDump.Allocation GetCurrentAllocation()
		{
			// Example: the expanded type is at row 3 and the focused row is 5, so iAllocation is
			// 1, the type's second allocation. A result below 0 means the focused row is the type
			// row or above it.
			int iAllocation = (listView1.FocusedItem.Index - m_iSelectedIndex - 1);
			if ((m_iSelectedIndex < 0) || (iAllocation < 0))
				return null;
			MemoryDump.Allocation allocation = (MemoryDump.Allocation) (m_memoryDump.GetAllocationByType(listView1.Items[m_iSelectedIndex].Text).Allocations[iAllocation]);
			return allocation;
		}
		private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			ListViewItem item = listView1.FocusedItem;
			// Selection changes that leave no focused item are ignored.
			if (item != null)
				SetFocusedItem(item.Index);
		}

		/// <summary>
		/// Stays true while SetFocusedItem runs. Any nested call, such as one coming from a
		/// SelectedIndexChanged raised while listView1 is being edited, returns at once.
		/// </summary>
		private bool m_fHack;
		/// <summary>
		/// Focuses row i and updates the expansion. A row outside the expanded block collapses it
		/// and expands the row's own type. The expanded type row itself changes nothing. An
		/// allocation row inside the block shows that allocation.
		/// </summary>
		private void SetFocusedItem(int i)
		{
			if (m_fHack)
				return;
			m_fHack = true;

			ListViewItem item = listView1.Items[i];
			listView1.Select();
			listView1.Focus();
			item.Focused = true;
			item.EnsureVisible();
			

			bool fCreateItems = true;
			if (m_iSelectedIndex >= 0)
			{
				int maxIndex = m_memoryDump.GetAllocationByType(listView1.Items[m_iSelectedIndex].Text).Allocations.Count;
				// The block spans m_iSelectedIndex through m_iSelectedIndex+maxIndex. Example: a
				// type at row 2 with 3 allocations covers rows 2..5, so i=7 collapses it.
				if ((i < m_iSelectedIndex) || (i > m_iSelectedIndex + maxIndex))
				{
					// remove items
					for (int j = 0; j < maxIndex; j++)
						listView1.Items.RemoveAt(m_iSelectedIndex + 1);
					m_iSelectedIndex = -1;
					m_currentAllocation = null;
				}
				else
					fCreateItems = false;
			}

			
			if (fCreateItems)
			{
				// The index is read again because collapsing may have moved the row. In the
				// example above, row 7 becomes row 4 once 3 rows are removed.
				i = item.Index;
				m_iSelectedIndex = i;
				// Allocation rows begin with " -" followed by the ID, which sets them apart from
				// type-name rows that are matched by Text in listView2_SelectedIndexChanged.
				foreach (MemoryDump.Allocation allocation in m_memoryDump.GetAllocationByType(item.Text).Allocations)
					listView1.Items.Insert(++i, new ListViewItem(new String[] {" -" + allocation.ID, allocation.Size.ToString()}) );
			}
			else if (i > m_iSelectedIndex)
			{
				// FocusedItem is the row focused a few lines above, so this index equals i.
				int iAllocation = (listView1.FocusedItem.Index - m_iSelectedIndex - 1);
				if ((m_iSelectedIndex >= 0) && (iAllocation >= 0))
				{
					MemoryDump.Allocation allocation = (MemoryDump.Allocation) (m_memoryDump.GetAllocationByType(listView1.Items[m_iSelectedIndex].Text).Allocations[iAllocation]);
					SetupAllocation(allocation);
				}
			}
			m_fHack = false;
		}

		/// <summary>
		/// Clears every list, the selection index and the current allocation before building the
		/// new dump, because the old row indices and objects belong to the previous dump. Any
		/// exception is discarded, so a failed load leaves the view empty or partly filled.
		/// </summary>
		private void OpenFile(string file)
		{
			try
			{
				using (Stream stream = File.OpenRead(file))
				{
					listView1.Items.Clear();
					listView2.Items.Clear();
					m_iSelectedIndex = -1;
					m_currentAllocation = null;
					label1.Text = "";
					m_memoryDump = new MemoryDump(stream);
					Initialize();
				}
			}
			catch (System.Exception)
			{
			}
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			openFileDialog1.Filter = "Xml Files | *.xml";

			if (openFileDialog1.ShowDialog() == DialogResult.OK)
				OpenFile(openFileDialog1.FileName);
		}

		private void SetupAllocation(MemoryDump.Allocation allocation)
		{
			m_currentAllocation = allocation;
			listView2.Items.Clear();
			// The middle column always needs three rows: type, ID in parentheses, and size.
			// Example: 1 referrer and 5 referents give 5 rows, and rows 3 and 4 have an empty
			// middle.
			int maxCount = Math.Max(Math.Max(allocation.ReferredBy.Count, 3), allocation.RefersTo.Count);
			for (int i = 0; i < maxCount; i++)
			{
				String strLeft = "";
				String strMiddle = "";
				String strRight = "";
				if (i < allocation.ReferredBy.Count)
					strLeft = ((MemoryDump.Allocation) (allocation.ReferredBy[i])).Type;
				switch (i)
				{
					case 0:
						strMiddle = allocation.Type;
						break;
					case 1:
						strMiddle = "(" + allocation.ID + ")";
						break;
					case 2:
						strMiddle = allocation.Size.ToString() + " bytes";
						break;
				}

				if (i < allocation.RefersTo.Count)
					strRight = ((MemoryDump.Allocation) (allocation.RefersTo[i])).Type;

				ListViewItem item = new ListViewItem(new String[] {strLeft, strMiddle, strRight});
				listView2.Items.Add(item);
			}

			label1.Text = "";
			// The label lists one type per line, from the root found down to this allocation
			// itself.
			foreach (MemoryDump.Allocation a in m_memoryDump.WhyTheFuckIsThisAllocationAround(allocation))
				label1.Text += a.Type + "\n";
		}

		private void listView2_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (listView2.FocusedItem == null)
				return;
			int iAllocation = listView2.FocusedItem.Index;
			MemoryDump.Allocation current = m_currentAllocation;
			MemoryDump.Allocation selected = null;
			if (current == null)
				return;
			// m_iColumn was set by the MouseDown that comes before this selection change. Column 0
			// follows a referrer and column 2 a referent; the middle column selects nothing.
			if ((m_iColumn == 0) && (iAllocation < current.ReferredBy.Count))
				selected = (MemoryDump.Allocation) (current.ReferredBy[iAllocation]);
			if ((m_iColumn == 2) && (iAllocation < current.RefersTo.Count))
				selected = (MemoryDump.Allocation) (current.RefersTo[iAllocation]);
			if (selected != null)
			{
				String strTypeName = selected.Type;
				foreach (ListViewItem item in listView1.Items)
					if (item.Text == strTypeName)
					{
						// The type row is focused first so that its allocations get inserted.
						// item.Index is read again afterward because that call may have collapsed
						// a block above the row and shifted it.
						SetFocusedItem(item.Index);
						ArrayList allocations = m_memoryDump.GetAllocationByType(strTypeName).Allocations;
						for (int i = 0; i < allocations.Count; i++) 
						{
							MemoryDump.Allocation temp = (MemoryDump.Allocation) (allocations[i]);
							if (temp == selected)
							{
								// Example: the type row now sits at row 4 and the selected
								// allocation is its third, so row 7 is focused, which calls
								// SetupAllocation.
								SetFocusedItem(item.Index + 1 + i);
								break;
							}
						}
						break;
					}
			}
		}

		int m_iColumn = 0;
		/// <summary>
		/// Finds the column under the click by subtracting column widths. With widths 135, 144 and
		/// 152, x=200 passes column 0 (leaving 65) and lands in column 1. A click past the last
		/// column leaves m_iColumn unchanged.
		/// </summary>
		private void OnListView2MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			int x = e.X;
			foreach (ColumnHeader ch in listView2.Columns)
			{
				if (x < ch.Width)
				{
					m_iColumn = ch.Index;
					break;
				}
				x -= ch.Width;
			}
		}
	}
}
