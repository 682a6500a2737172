using System;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;

namespace machset {
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window {
        public MainWindow() {
            InitializeComponent();
            Hide();
            
            // 현재 실행 중인 조각기설정 또는 machset 프로세스가 2개 이상인지 확인 (본인 포함 2개면 중복)
            bool isRunning = false;
            int machsetCount = 0;
            foreach (var p in Process.GetProcesses()) {
                if (p.ProcessName == "machset" || p.ProcessName == "조각기설정") {
                    if (!p.ProcessName.Contains("vshost")) {
                        machsetCount++;
                        if (machsetCount >= 2) {
                            this.Close();
                            return;
                        }
                    }
                }
            }

            foreach (var p in Process.GetProcesses()) {
                if (p.ProcessName.Contains("LaserEngraver")) {
                    isRunning = true;
                    break;
                }
            }

            if (!isRunning) {
                // LaserEngraverInvoker 우선 검색
                string invokerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaserEngraverInvoker.exe");
                if (!File.Exists(invokerPath)) {
                    invokerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaserEngraver.exe");
                }

                if (File.Exists(invokerPath)) {
                    Process.Start(invokerPath, ";machset");
                } else {
                    MessageBox.Show("The marking program doesn't exist.");
                }
                this.Close();
            }
            else {
                System.Threading.Thread.Sleep(500);
                Close();
            }
        }
    }
}
