/*
 * Runs as a hidden, single-instance watchdog that ties a laser control program's lifetime to an
 * editor process, both identified by process id on the command line. The constructor reads the ids
 * and program path, starts a background worker that polls both processes about every two seconds,
 * and listens for a registered window message carrying a serial port number. When the editor
 * exits, the worker kills the control program and ends; when the control program stays gone while
 * the editor runs, it sets a flag and ends. The completion handler then sends a disconnect command
 * on the reported port, relaunches the control program if flagged, and closes the window.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Threading;
using System.Windows.Interop;

namespace psm
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        const uint HWND_BROADCAST = 0xffff;
        const string MESSAGE_TO_REGISTER = "LaserMonitorMessage";
        BackgroundWorker _worker;
        readonly int _editorProcessID;
        readonly int _laserControlProcessID;
        readonly string _laserControlProcessName;
        readonly string _laserControlProgramPath;
        /// <summary>
        /// -1 means no port number has arrived yet, and SendDisconnectMessageToMachine then skips
        /// the serial write entirely.
        /// </summary>
        int _serialPortNumber = -1;
        uint _registedMessage;
        /// <summary>
        /// Set only by the worker, when the control program stays gone while the editor runs; the
        /// completion handler reads it to decide whether to relaunch.
        /// </summary>
        bool _shouldRunLaserControlProgram;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string lpString);

        public MainWindow()
        {
            ShowInTaskbar = false;
            InitializeComponent();
            Hide();

            // Checked before the worker and message hook start, so a second instance closes
            // without touching either process.
            if (IsDuplicated())
            {
                Close();
                return;
            }

            _shouldRunLaserControlProgram = false;
            // Forces en-US on this thread, which the Convert.ToInt32 calls below use when parsing
            // the ids.
            var culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            if (culture != null)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }

            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so more than three entries are needed; with fewer,
            // both ids stay 0 and the path stays null.
            if (args != null && args.Length > 3)
            {
                _editorProcessID = Convert.ToInt32(args[1]);
                _laserControlProcessID = Convert.ToInt32(args[2]);
                // The path is resolved against this program's own directory; an absolute args[3]
                // replaces that base, as Path.Combine does.
                _laserControlProgramPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[3]);
            }

            // Kept as a name because the restart check in the worker matches by name, so a
            // relaunched control program with a new id still counts as running.
            // If it has already exited the name stays null, nothing counts as running, and the
            // worker restarts it while the editor runs.
            try
            {
                Process process = Process.GetProcessById(_laserControlProcessID);
                _laserControlProcessName = process.ProcessName;
            }
            catch (Exception)
            {
            }

            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);
            _worker.RunWorkerAsync();
            // RegisterWindowMessage returns the same id for the same string in every process, so a
            // sender using this name produces the id compared in the filter below.
            _registedMessage = RegisterWindowMessage(MESSAGE_TO_REGISTER);
            System.Windows.Interop.ComponentDispatcher.ThreadFilterMessage += new
               System.Windows.Interop.ThreadMessageEventHandler(
               ComponentDispatcher_ThreadFilterMessage);
        }

        /// <summary>
        /// Runs MessageBox.Show on the UI thread; from any other thread it blocks on
        /// Dispatcher.Invoke until the box closes, so the captured result is set before it is
        /// returned.
        /// </summary>
        public static MessageBoxResult ShowMessageBox(string msg, string title = "", MessageBoxButton buttonStyle = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Hand)
        {
            MessageBoxResult msgResult = MessageBoxResult.None;

            if (Application.Current.Dispatcher.CheckAccess())
                msgResult = MessageBox.Show(Application.Current.MainWindow, msg, title, buttonStyle, image);
            else
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        msgResult = MessageBox.Show(Application.Current.MainWindow, msg, title, buttonStyle, image);
                    }));
            }
            return msgResult;
        }

        /// <summary>
        /// Takes the port number from wParam, e.g. wParam 3 later opens COM3. handled is left false
        /// so the message still reaches other handlers.
        /// </summary>
        private void ComponentDispatcher_ThreadFilterMessage(ref System.Windows.Interop.MSG msg, ref bool handled)
        {
            if (msg.message == _registedMessage)
                _serialPortNumber = msg.wParam.ToInt32();
        }

        /// <summary>
        /// Runs after DoWork returns for either reason. The disconnect goes out first, then the
        /// hook is removed, then the relaunch runs if flagged, and finally the window closes.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SendDisconnectMessageToMachine();
            if (_worker != null)
                _worker.Dispose();

            // Removing with a new delegate works because delegate equality compares target and
            // method.
            System.Windows.Interop.ComponentDispatcher.ThreadFilterMessage -= new
              System.Windows.Interop.ThreadMessageEventHandler(
              ComponentDispatcher_ThreadFilterMessage);

            if (_shouldRunLaserControlProgram)
            {
                ShowMessageBox("The program was terminated unexpectedly.\nRestart the program.\nError code : 1", "", MessageBoxButton.OK, MessageBoxImage.Hand);
                // If no path came from the command line, the path is null, File.Exists returns
                // false, and the second message is shown instead.
                if (File.Exists(_laserControlProgramPath))
                    Process.Start(_laserControlProgramPath);
                else
                    ShowMessageBox("No laser control program exists.", "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            Close();
        }

        /// <summary>
        /// Opens the port at 115200 baud just for this one command and closes it again; the 10 ms
        /// sleep gives the line time to go out before Close. Any failure, such as the port being
        /// held by another program, is swallowed.
        /// </summary>
        private void SendDisconnectMessageToMachine()
        {
            if (_serialPortNumber == -1)
                return;

            try
            {
                SerialPort sp = new SerialPort("COM" + _serialPortNumber.ToString(), 115200);
                sp.Open();
                sp.WriteLine("!CP0;");
                Thread.Sleep(10); //for delay
                sp.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// GetProcessById throws when no process has that id, which becomes false here; the null
        /// test never decides the result.
        /// </summary>
        bool IsEditorRunning()
        {
            try
            {
                Process process = Process.GetProcessById(_editorProcessID);
                return process != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception leaves the result false, so the control program then counts as not
        /// running.
        /// </summary>
        bool IsLaserControlProgramRunning()
        {
            bool isRunning = false;
            try
            {
                Process[] processes = Process.GetProcessesByName(_laserControlProcessName);
                isRunning = processes != null && processes.Length > 0;
            }
            catch (Exception)
            {

            }

            return isRunning;
        }

        // used to handle the trigerring of the event in different thread
        void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each pass reads both states once, then acts on the editor first: an exited editor
            // always ends the loop.
            while (!_worker.CancellationPending)
            {
                bool isEditorRunning = IsEditorRunning();
                bool isControlProgramRunning = IsLaserControlProgramRunning();

                //에디터가 종료되면, Controller 프로그램 종료.
                if (!isEditorRunning)
                {
                    // Kills only if the control program is still there after the 2 s wait; if it
                    // exits on its own in that time, nothing is killed.
                    if (isControlProgramRunning)
                    {
                        //레이저 가공 데이터가 입력되는 시간이 필요할 것 같아서 sleep시킴.
                        Thread.Sleep(2000);

                        //다시 Controller 프로그램이 돌아가는지 체크.
                        if (IsLaserControlProgramRunning())
                        {
                            // Kills by name, as the check above counts, so a control program
                            // relaunched under a new id is stopped too.
                            foreach (Process process in Process.GetProcessesByName(_laserControlProcessName))
                                process.Kill();
                        }
                    }

                    // Ends DoWork with the flag still false, so the completion handler sends the
                    // disconnect and closes without relaunching.
                    return;
                }

                // 프로그램이 종료된 경우, Controller 프로그램 실행.
                if (isEditorRunning && !isControlProgramRunning)
                {
                    // The wait and recheck keep a gap shorter than 2 s from triggering a relaunch.
                    Thread.Sleep(2000);
                    if (!IsLaserControlProgramRunning())
                    {
                        // The relaunch itself happens in the completion handler, after the error
                        // message is shown.
                        _shouldRunLaserControlProgram = true;
                        return;
                    }
                }
                // add 2s delay
                Thread.Sleep(2000);
            }
        }

        bool IsDuplicated()
        {
            int count = 0;
            foreach (var process in Process.GetProcesses())
            {
                // Matches the name "psm" exactly; the count includes this process itself, hence two
                // means a duplicate.
                if (process.ProcessName == "psm" && !process.ProcessName.Contains("vshost"))
                {
                    count++;
                    if (count >= 2)
                        return true;
                }
            }
            return false;
        }
    }
}
