/*
 * Modal prompt for a version number. It clears the owner's ObjectHolder, prefills the box with
 * number (0 by default) and lists the keys already in table. On a valid click it stores the parsed
 * int and closes.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ApplicationUpdater
{
  /// <summary>
  /// Interaction logic for VersionNumber.xaml
  /// </summary>
	public partial class VersionNumber : Window
	{
    MainWindow parent;

    public VersionNumber(MainWindow _parent , Hashtable table ,int number = 0)
		{
			this.InitializeComponent();
      parent = _parent;
      parent.ObjectHolder = null;
      VersionBox.Text = number.ToString();
      // With keys 1, 2 and 5 the text reads "1, 2, 5" in Hashtable enumeration order; an empty
      // table leaves textBlock unchanged.
      if (table.Count > 0)
      {
          textBlock.Text = "";
          bool first = true;
          IDictionaryEnumerator enums = table.GetEnumerator();
          while (enums.MoveNext())
          {
              DictionaryEntry structure = (DictionaryEntry)enums.Current;
              if (first)
              {
                  textBlock.Text += structure.Key.ToString();
                  first = false;
              }
              else textBlock.Text += ", " + structure.Key.ToString();
          }
      }
		}

    private void button_Click(object sender, RoutedEventArgs e)
    {
      int num = 0;
      // Text that is not an int turns the box red and keeps the dialog open, so ObjectHolder stays
      // null.
      if (int.TryParse(VersionBox.Text, out num))
      {
        parent.ObjectHolder = num;
        this.Close();
      }
      else VersionBox.Background = Brushes.Red;
    }
	}
}
