using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;

namespace LanneZa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // These are just for MivaNo macro demo
            Text1.Text = "My Text 1";
            Text2.Text = "My Text 2";
        }

        private void RunAsNormal_Click(object sender, RoutedEventArgs e)
        {
            RunMivaNoLaser(false);
        }

        private void RunAsMacro_Click(object sender, RoutedEventArgs e)
        {
            RunMivaNoLaser(true);
        }

        private void RunMivaNoLaser(bool useMacro)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            // Change this path for your app is installed in different path
            startInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"LaserEngraver.exe");

            // Both executables are looked up relative to the application's base directory, not the
            // current working directory.
            if (File.Exists(startInfo.FileName))
            {
                if (useMacro)
                    startInfo.Arguments = "MacroByArguments"; // It will start as macro mode after app initialized.

                // Process.Start returns without waiting, so the button can start several
                // instances.
                Process.Start(startInfo);
            }
            else
            {
                MessageBox.Show("No file exsits.");
            }                    
        }

        private void RunDemoDesign1_Click(object sender, RoutedEventArgs e)
        {
            // Text replacement is optional.    If you don't want to change text, just pass null to the method.
            RunMacro(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"macro_test_nopath.dgn"), new string[] { Text1.Text, Text2.Text });
        }

        private void RunDemoDesign2_Click(object sender, RoutedEventArgs e)
        {
            RunMacro(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"macro_test.dgn"), new string[] { Text1.Text, Text2.Text });
        }

        /// <summary>
        /// The design file's existence is not checked here.
        /// </summary>
        private void RunMacro(string dgnFilePath, string[] textArray)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"editor\MivaNo\MivaNo-L.exe");

            // If the editor is missing, nothing is started and nothing is shown, unlike
            // RunMivaNoLaser.
            if (File.Exists(startInfo.FileName))
            {
                // Macro mode arguments
                // [0] : Add 'MacroByArguments' to use this mode in MivaNo. It's mandatory.
                // [1] : Add '|' before path. It's mandatory.
                // [2] : Full path and file name of the dgn file with double quotes("). It's mandatory.
                // [3] : Add '|' after path. It's mandatory.
                // [4] : Add text replacement strings using double quotes('"') and '\n' delimiter to set multi-line value. You can pass 'null' to re-use macro as is. It's optional.
                // [5] : Add '|' at the end of the replacement strings.

                startInfo.Arguments = "MacroByArguments" + "|";
                // The path is wrapped in double quotes so spaces in the base directory stay part
                // of one argument; a '"' inside the path would end the quoting early.
                startInfo.Arguments += "\"" + dgnFilePath + "\"" + "|";

                // With null or an empty array no text section is added, so the command line ends
                // after the path's '|' and the design runs unchanged.
                if (textArray != null && textArray.Length > 0)
                {
                    startInfo.Arguments += "\"";

                    for (int index = 0; index < textArray.Length; index++)
                    {
                        // Texts are joined with '\n' inside one quoted field, e.g. {"A","B"} gives
                        // "A\nB"|. A text containing '"' or '|' would break the field.
                        startInfo.Arguments += textArray[index];

                        if (index != textArray.Length - 1)
                            startInfo.Arguments += "\n";
                    }

                    startInfo.Arguments += "\"" + "|";
                }
                                
                Process.Start(startInfo);
            }
        }
    }
}
