using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Collections;
using System.Windows.Threading;

namespace ApplicationUpdater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string[] Args;

        private string ApplicationStartup 
        { 
            get 
            {
                if (Args != null)
                    return "MainWindow.xaml";
                else
                    return "MainWindow.xaml"; 
            } 
        }

        private void GetArguments(StartupEventArgs e)
        {
            if (!(e.Args == null || e.Args.Count() <= 0))
                App.Args = e.Args;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            GetArguments(e);
            if (Args == null)
            {
                MainWindow window = new MainWindow();
                window.Show();
            }
            else
            {
                try
                {
                    string xmlDoc = Args[0];

                    Hashtable UpdateList = XML2Object(xmlDoc);
                    if (UpdateList.Count > 0 && Args.Count() > 0)
                    {
                        int key = int.Parse(Args[1]);
                        List<UpdateAction> actions = (List<UpdateAction>)UpdateList[key];
                        UpdaterWindow window = new UpdaterWindow(actions);
                        window.Show();
                    }
                    else
                        Shutdown();
                }
                catch
                {
                    Shutdown();
                }
            }
        }

        /// <summary>
        /// Parse XML file deserializing data to Hashtable for Update purpose
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Hashtable XML2Object(string filename)
        {
            Hashtable Updates = new Hashtable();
            XDocument xmldoc = XDocument.Load(filename);
            foreach (XElement version in xmldoc.Root.Elements())
            {
                List<UpdateAction> actions = new List<UpdateAction>();
                int ver = int.Parse(version.Attribute("version").Value);
                foreach (XElement row in version.Elements())
                {
                    string rowName = row.Name.LocalName;
                    UpdateActions type = UpdateActions.BackupFile;
                    string exists = type.ToString();
                    bool contains = false;
                    while (exists != "Last" && !contains)
                    {
                        if (rowName == exists)
                            contains = true;
                        else
                        {
                            type++;
                            exists = type.ToString();
                        }
                    }
                    if (contains)
                    {
                        UpdateAction action = new UpdateAction();
                        action.Type = type;
                        string val1 = row.Attribute("object").Value;
                        string val2 = "";
                        try
                        {
                            val2 = row.Attribute("target").Value;
                        }
                        catch
                        {
                            val2 = "";
                        }

                        action.Object = val1;
                        action.Target = val2;
                        actions.Add(action);
                    }
                }
                Updates.Add(ver, actions);
            }
            return Updates;
        }

    }
}
