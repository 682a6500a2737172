/*
 * Reads a rule name and a program path from the command line and makes sure Windows Firewall has
 * an inbound TCP allow rule for that program on the Public profile, then closes. All work runs in
 * the constructor: OpenPort asks PowerShell whether the name exists and only creates a rule when
 * it doesn't, with every command run hidden through StartPowershell.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Interop;

namespace invoker {
    public partial class MainWindow : Window {
        private string _displayName   = "NoName";
        private string _programPath   =  string.Empty;

        public MainWindow() {
            InitializeComponent();

            // Element 0 is the executable, so the name is element 1 and the path element 2; with
            // fewer than three arguments the path stays empty and OpenPort does nothing.
            var args = Environment.GetCommandLineArgs();

            if (args != null) {
                if (args.Length >= 2) {
                    _displayName = args[1];
                }

                if (args.Length >= 3) {
                    _programPath = args[2];
                }
            }

            OpenPort(_displayName, _programPath);
            Close();
        }

        private void OpenPort(string displayName, string programPath) {
            // Without a program path the rule would allow all inbound TCP, so none is made.
            if (string.IsNullOrEmpty(programPath)) {
                return;
            }

            var isPortRuleDefined = ExistInFirewall(displayName);

            if (isPortRuleDefined) {
                return;
            }

            var command = "New-NetFirewallRule -DisplayName " + QuoteLiteral(displayName) + " -Direction Inbound -Protocol TCP -Action Allow -Profile Public";

            if (!string.IsNullOrEmpty(programPath)) {
                command +=  " -Program " + QuoteLiteral(programPath);
            }

            StartPowershell(command);
        }

        
        private bool ExistInFirewall(string displayName) {
            var command  = "Get-NetFirewallRule -DisplayName " + QuoteLiteral(displayName);
            var response = StartPowershell(command);

            // Output holding either marker, such as the merged error for a missing rule, counts as
            // absent; any other output, empty included, counts as existing, so nothing is created.
            if (response.Contains("NotFound") || response.Contains("NetFirewallRule")) {
                return false;
            }

            return true;
        }

        private static string QuoteLiteral(string value) {
            // Makes a PowerShell single-quoted literal by doubling embedded quotes, so it's
            // becomes 'it''s' and null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        private string StartPowershell(string command) {
            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode gives, so the
            // quoted command passes through cmd without more escaping.
            var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));

            var p = new Process {
                StartInfo = {
                    FileName = "cmd.exe",
                    Verb = "runas",
                    Arguments = "/c Powershell.exe -EncodedCommand " + encodedCommand + " 2>&1",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            p.Start();

            // Read all output before closing, so the caller can inspect the full text; cmd's 2>&1
            // merges errors into it, such as Get-NetFirewallRule's NotFound for a missing rule.
            string result = p.StandardOutput.ReadToEnd();

            p.Close();

            return result;
        }
    }
}
