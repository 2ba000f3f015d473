/*
 * Modal prompt for one text value: it clears the owner's ObjectHolder when opened and stores the
 * text box contents there only when button2 is clicked. Closing via button1 or the window leaves
 * ObjectHolder null, which the caller reads as cancelled.
 */
using System.Windows;
using System.Windows.Controls;

namespace ApplicationUpdater
{
  /// <summary>
  /// Interaction logic for FileAction.xaml
  /// </summary>
	public partial class FileAction : Window
	{
    MainWindow parent ;
    string SetCaption { set { Caption.Content = value; this.Title = value; } }
    public FileAction(MainWindow _parent , string _caption)
		{
			this.InitializeComponent();
      parent = _parent;
      SetCaption = _caption;
      parent.ObjectHolder = null;
      this.textBox.Focus();
		}

    private void button2_Click(object sender, RoutedEventArgs e)
    {
      parent.ObjectHolder = textBox.Text;
      this.Close();
    }

    private void button1_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
	}
}
