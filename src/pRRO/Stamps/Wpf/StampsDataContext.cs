/*
 * WPF data context that exposes the stamp rows for a table and raises PropertyChanged when
 * StampsForTable is replaced.
 */
using pRRO.UI.Stamps.Wpf;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace pRRO.Stamps.Wpf
{
    class StampsDataContext : INotifyPropertyChanged
    {
        private IEnumerable<GridTableStampItem> _stamps;
        public IEnumerable<GridTableStampItem> StampsForTable 
        { 
            get => _stamps; 
            set
            {
                // Compares references, so assigning the same collection again after changing its
                // contents raises no notification.
                if(_stamps != value)
                {
                    _stamps = value;
                    OnNotifyPropertyChanged("StampsForTable");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is subscribed.
        /// </summary>
        protected void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
