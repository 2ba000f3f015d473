using System.Windows;
using System.Windows.Controls;

namespace ApplicationUpdater
{
  /// <summary>
  /// Interaction logic for AboutWindow.xaml
  /// </summary>
	public partial class AboutWindow : Window
	{
		/// <summary>
		/// Shows the static about window.
		/// </summary>
		public AboutWindow()
		{
			this.InitializeComponent();
		}
	}
}
