/*
 * Provides the invoice-entry view: a DataGrid bound to a static collection of stamp id and barcode
 * rows, with buttons to go back, delete a row, clear a cell, save the invoice or open the
 * on-screen keyboard. Saving sends every row with an id to StampContext.OnStampScannedInDocument
 * as an invoice scan, using the invoice number from the text block. The KeyUp handler moves focus
 * after Enter between the Id and Barcode cells, locating the target cell through GetCell and
 * FindVisualChild.
 */
using pRRO.StampsModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pRRO.UI
{
	public partial class ScaningMarkUserControl : UserControl
	{
		private readonly Action m_returnBackAction;

		/// <summary>
		/// Being static, the rows are shared by every instance and survive switching views.
		/// </summary>
		public static ObservableCollection<IncomingStampGridElement> StampsBarcodes = new ObservableCollection<IncomingStampGridElement>() { };

		public ScaningMarkUserControl(Action backAction)
		{
			this.m_returnBackAction = backAction;
			InitializeComponent();
			// ItemsSource is set after InitializeComponent, because the grid exists only once the
			// markup is loaded.
			stampsBarcodesGrid.ItemsSource = StampsBarcodes;
		}

		private void Button_back_to_stamps_Click(object sender, RoutedEventArgs e)
		{
			this.m_returnBackAction();
		}

		private void Button_Delete_row_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only the row of the first selected cell is removed, and any exception here is
				// swallowed.
				var cellInfo = stampsBarcodesGrid.SelectedCells.FirstOrDefault();
				var item = cellInfo.Item;

				StampsBarcodes.Remove((IncomingStampGridElement)item);
			}
			catch (Exception ex) { }
		}

		private void Button_Save_invoice_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				using(StampContext db = new StampContext())
				{
					foreach (var stamp in StampsBarcodes)
					{
						// A row with only a barcode and no id is skipped.
						if(!String.IsNullOrEmpty(stamp.Id))
						{
							// Rows are written one at a time in grid order, each waited on before
							// the next.
							db.OnStampScannedInDocument(stamp.Id, DocumentType.Invoice, stamp.Barcode, invoiceNum_textBlock.Text).Wait();
						}
					}
				}
				// Cleared only after the whole loop, so a failing write leaves every row, saved ones
				// included, in the grid; saving again skips the stamps already received.
				StampsBarcodes.Clear();
				MessageBox.Show("Збережено");
			}
			catch (Exception ex)
			{
				// GetBaseException shows the innermost error, such as the cause wrapped by the
				// waited task.
				MessageBox.Show(ex.GetBaseException().Message, "Помилка");
			}
		}

		private void Button_clear_cell_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var grid = stampsBarcodesGrid;
				var cellInfo = grid.SelectedCells.FirstOrDefault();
				IncomingStampGridElement row = (IncomingStampGridElement)cellInfo.Item;
				// Reflection nulls the property named by the column's SortMemberPath. A selected
				// Barcode cell sets Barcode to null, which raises PropertyChanged and blanks the
				// cell.
				row.GetType().GetProperty(cellInfo.Column.SortMemberPath).SetValue(row, null);
			}
			catch (Exception ex) { }
		}

		private void stampsBarcodesGrid_KeyUp(object sender, KeyEventArgs e)
		{
			Console.WriteLine("UP "+e.Key.ToString());
			DataGrid grid = (DataGrid)sender;
			// By KeyUp, Enter has already moved the current cell one row down (if it stayed on the
			// first row, that row is meant). From Id, focus returns to that row's Barcode; from
			// Barcode, it goes to the new row's Id.
			if (e.Key == Key.Return)
			{
				// The defaults point at row 0 and column 1, the Barcode column.
				int rowIndex = 0;
				int colIndex = 1;
				if (grid.CurrentColumn.SortMemberPath.Contains("Id"))
				{
					// Example: Enter in the Id cell of row 2 leaves row 3 current. The index 3
					// minus one gives 2, so focus lands on row 2's Barcode.
					rowIndex = Math.Max(grid.Items.IndexOf(grid.CurrentItem)-1, 0);
				}
				else
				{
					// From Barcode, focus goes to the Id cell (column 0) of the row that Enter
					// moved to.
					rowIndex = grid.Items.IndexOf(grid.CurrentItem);
					colIndex = 0;
				}
				if (!grid.SelectionUnit.Equals(DataGridSelectionUnit.Cell))
				{
					throw new ArgumentException("The SelectionUnit of the DataGrid must be set to Cell.");
				}

				// If the current item is not found, IndexOf gives -1 on the Barcode path, and this
				// check throws.
				if (rowIndex < 0 || rowIndex > grid.Items.Count - 1)
				{
					throw new ArgumentException(string.Format("{0} is an invalid row index.", rowIndex));
				}

				if (colIndex < 0 || colIndex > grid.Columns.Count - 1)
				{
					throw new ArgumentException(string.Format("{0} is an invalid column index.", colIndex));
				}

				// The selection is cleared so that only the target cell ends up selected.
				grid.SelectedCells.Clear();

				object item = grid.Items[rowIndex];
				DataGridRow rowContainer = grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
				// An off-screen row may have no container yet. Scrolling it into view lets the
				// lookup be tried again.
				if (rowContainer == null)
				{
					grid.ScrollIntoView(item);
					rowContainer = grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
				}
				if (rowContainer != null)
				{
					DataGridCell cell = GetCell(grid, rowContainer, colIndex);
					if (cell != null)
					{
						DataGridCellInfo dataGridCellInfo = new DataGridCellInfo(cell);
						grid.SelectedCells.Add(dataGridCellInfo);
						cell.Focus();
					}
				}
			}
		}

		/// <summary>
		/// Finds the cell at a column index within a row. It searches for the row's
		/// DataGridCellsPresenter, applying the row template if the presenter is not built yet,
		/// then asks the presenter for the cell. If that cell is not generated, it scrolls the
		/// column into view and asks again. It returns null when the row, presenter or cell cannot
		/// be obtained.
		/// </summary>
		public static DataGridCell GetCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
		{
			if (rowContainer != null)
			{
				System.Windows.Controls.Primitives.DataGridCellsPresenter presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(rowContainer);
				if (presenter == null)
				{
					rowContainer.ApplyTemplate();
					presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(rowContainer);
				}
				if (presenter != null)
				{
					DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
					if (cell == null)
					{
						dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
						cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
					}
					return cell;
				}
			}
			return null;
		}

		/// <summary>
		/// Depth-first search of the visual tree. Each child is tested before its own subtree, the
		/// first element of type T is returned, and null comes back when none exists.
		/// </summary>
		public static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
		{
			for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
				if (child != null && child is T)
					return (T)child;
				T childOfChild = FindVisualChild<T>(child);
				if (childOfChild != null)
					return childOfChild;
			}
			return null;
		}

		private void Button_keyboard_Click(object sender, RoutedEventArgs e)
		{
			// The Sysnative path lets a 32-bit process reach the 64-bit system folder where
			// osk.exe lives. cmd runs hidden and only starts the keyboard.
			var process = new Process { StartInfo = new ProcessStartInfo(@"c:\Windows\Sysnative\cmd.exe", "/c osk.exe") };
			process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			process.Start();
		}
	}
}
