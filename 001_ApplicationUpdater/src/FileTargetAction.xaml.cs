/*
 * Modal prompt for a source and target pair, working like FileAction. On button2 it stores a
 * two-element string array in the owner's ObjectHolder, with textBox first and textBox2 second;
 * otherwise ObjectHolder stays null.
 */
using System.Windows;
using System.Windows.Controls;

namespace ApplicationUpdater
{
  /// <summary>
  /// Interaction logic for FileTargetAction.xaml
  /// </summary>
	public partial class FileTargetAction : Window
	{
    MainWindow parent;
    string SetCaption { set { Caption.Content = value; this.Title = value; } }
    public FileTargetAction(MainWindow _parent , string _caption)
		{
			this.InitializeComponent();
      parent = _parent;
      SetCaption = _caption;
      parent.ObjectHolder = null;
      this.textBox.Focus();
		}

    private void button2_Click(object sender, RoutedEventArgs e)
    {
      parent.ObjectHolder = new string[] { textBox.Text, textBox2.Text };
      this.Close();
    }

    private void button1_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
	}
}
