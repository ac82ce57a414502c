/*
 * Shows stamps whose arrival or scanning in an order falls in a chosen date range, and hands the
 * loaded rows to callbacks supplied by the host. The constructor stores the close, switch-control
 * and print callbacks and preselects the range from the start of the month to now. The view button
 * checks both dates and calls UpdateStampsContext, which queries StampContext and replaces
 * StampsForTable on the StampsDataContext. The print button passes on whatever list was last
 * loaded.
 */
using pRRO.StampsModels;
using pRRO.Stamps.Wpf;
using pRRO.UI.Stamps.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;

namespace pRRO.UI
{
    public partial class StampsUserControl : UserControl
    {
        private readonly Action m_closeAction;
        private readonly Action m_changeControlAction;
private readonly Action<IEnumerable<GridTableStampItem>> m_printReport;
        /// <summary>
        /// Set as the control's DataContext; both UpdateStampsContext and OnPrintReport work
        /// through its StampsForTable.
        /// </summary>
        StampsDataContext stampsDataContext = new StampsDataContext();
        private ObservableCollection<Stamp> stampsCollection;
       
        public StampsUserControl(Action closeAction, Action changeControl, Action<IEnumerable<GridTableStampItem>> printReport)
        {
            m_closeAction = closeAction;
            m_changeControlAction = changeControl;
            InitializeComponent();
            DataContext = this.stampsDataContext;
            // Starts the range at midnight on the first day of the current month: Day - 1 days
            // before today's midnight.
            datePickerFrom.SelectedDate = DateTime.Today - new TimeSpan(DateTime.Today.Day - 1, 0, 0, 0);
            // The upper bound starts as the current moment including the time of day, and
            // UpdateStampsContext still adds 23:59:59 to it.
            datePickerTo.SelectedDate = DateTime.Now;
m_printReport = printReport;
        }
        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            m_closeAction.Invoke();
        }

        private void viewButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime? dateFrom = datePickerFrom.SelectedDate;
            DateTime? dateTo = datePickerTo.SelectedDate;
            // Both pickers must hold a date, otherwise the query bounds in UpdateStampsContext
            // would be null.
            if (!(dateFrom.HasValue && dateTo.HasValue))
            {
                MessageBox.Show("Обрано не коректний період", "Увага");
                return;
            }
            UpdateStampsContext();
        }
        private void UpdateStampsContext()
        {
            using (var context = new StampContext())
            {
                var dateFrom = datePickerFrom.SelectedDate;
                // Extends the end to the last second of the chosen day: a date picked as 00:00:00
                // becomes 23:59:59 of that same day.
                var dateTo = datePickerTo.SelectedDate + new TimeSpan(23, 59, 59);
                // A stamp matches when its incoming date is in range or when any of its
                // scanned-in-order marks is in range, and the two GroupJoins attach its
                // closed-in-order and incoming marks by stamp id. ToList runs the database query,
                // then SelectMany with DefaultIfEmpty gives one row per closed mark. For example,
                // a stamp closed in two orders yields two rows, and a stamp never closed yields
                // one row with a null order number and close date. Only the first incoming mark is
                // kept.
                List<GridTableStampItem> stampsForGrid = context.Stamps.Where(x => (x.IncomingMark.IncomingDate >= dateFrom
                                 && x.IncomingMark.IncomingDate <= dateTo)
                                 || (x.ScannedInOrderMarks.FirstOrDefault(y => y.WhenScannedInOrderDate >= dateFrom &&
                                                                              y.WhenScannedInOrderDate <= dateTo) != null))
                                                        .Include(x => x.IncomingMark)
                                                        .Include(s => s.ScannedInOrderMarks)
                                                        .GroupJoin(
                        context.ClosedInOrderMarks, //связанная последовательность
                        stamp => stamp.Id, // первый ключ (ID стампа)
                        closed => closed.StampId, //второй ключ (ID закрытого стампа)
                        (stamp, closedGroup) => new { stamp, closedGroup }) // результат, где
                                                                            // stamp - отпечаток
                                                                            // closedGroup - закрытые отпечатки
                                                        .GroupJoin(
                        context.IncomingMarks, //связанная последовательность
                        h => h.stamp.Id, // первый ключ (ID стампа)
                        incoming => incoming.StampId, //второй ключ (ID стампов прихода)
                        (h, incomingGroup) => new
                        {
                            stampId = h.stamp.Id,
                            closedMarks = h.closedGroup,
                            incomings = incomingGroup
                        } // результат
                            ).ToList() //получаем как коллекцию
                                                        .SelectMany(xx => xx.closedMarks.DefaultIfEmpty(),
                                                                    (xx, s) => new GridTableStampItem
                                                                    {
                                                                        Id = xx.stampId,
                                                                        IncomingMark = xx.incomings.FirstOrDefault(),
                                                                        SyrveOrderNumber = s?.SyrveOrderNumber,
                                                                        WhenClosedInOrderDate = s?.WhenClosedInOrderDate
                                                                    }).ToList();
                stampsDataContext.StampsForTable = stampsForGrid;
                // The period choice is disabled after the first load, and this control does not
                // enable it again.
                periodComboBox.IsEnabled = false;
            }
        }
        private void Button_Scanning_mark_Click(object sender, RoutedEventArgs e)
        {
            m_changeControlAction.Invoke();
        }

        private void On_datePickerFrom_selectChange(object sender, SelectionChangedEventArgs e)
        {
            return;
        }

        private void periodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OnPrintReport(object sender, RoutedEventArgs e)
        {
            // Passes the list from the last view exactly as it was loaded, one row per closed
            // mark.
            m_printReport(stampsDataContext.StampsForTable);
        }
    }
}
