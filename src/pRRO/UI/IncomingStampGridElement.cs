/*
 * Row model for the incoming-stamp grid, holding a stamp id and a barcode. Each setter raises
 * PropertyChanged only when the value changes, so bound cells refresh.
 */
using System.ComponentModel;

namespace pRRO.UI
{
	public class IncomingStampGridElement : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnNotifyPropertyChanged(string propertyName)
		{
			// With no subscribers, nothing is raised.
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		private string id;
		private string barcode;
		public string Id
		{
			get { return id; }
			set 
			{
				// Strings compare by value, so assigning the same text raises no event.
				if(value!=id)
				{
					id = value;
					OnNotifyPropertyChanged("Id");
				}
				
			}
		}

		public string Barcode
		{
			get { return barcode; }
			set 
			{ 
				if(value!=barcode)
				{
					barcode = value;
					OnNotifyPropertyChanged("Barcode");
				}
			}
		}
	}
}
