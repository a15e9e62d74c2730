using System.Windows.Controls;

namespace VelroLor
{
	/// <summary>
	/// Interaction logic for HistoryRecord.xaml
	/// </summary>
	public partial class HistoryRecord : UserControl
	{
		/// <summary>
		/// Only loads the XAML layout; its three text blocks start empty.
		/// </summary>
		public HistoryRecord()
		{
			this.InitializeComponent();
		}
	}
}
