/*
 * Code-behind for a user control that loads its XAML-defined content on construction and lets
 * callers set the text of its txt_update_date element.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace VelroLor
{
	/// <summary>
	/// Interaction logic for SettingsPopup.xaml
	/// </summary>
	public partial class SettingsPopup : UserControl
	{
		/// <summary>
		/// Write-only, with no backing field: the value is pushed into txt_update_date.
		/// </summary>
		public string LastUpdateTxt { set { this.txt_update_date.Text = value; } }

		public SettingsPopup()
		{
			this.InitializeComponent();
		}

		private void txt_monitor_only_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{

		}
	}
}
