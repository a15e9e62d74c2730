using System.Windows.Controls;

namespace VelroLor
{
	/// <summary>
	/// Shows the counts of running processes, apps and services.
	/// </summary>
	public partial class Processes : UserControl
	{
		public Processes()
		{
			this.InitializeComponent();
		}

		public int ProcessCount { set { txt_processes.Text = value + " processes"; } }

		public int AppCount { set { txt_apps.Text = value + " apps"; } }

		public int ServiceCount { set { txt_services.Text = value + " services"; } }
	}
}
