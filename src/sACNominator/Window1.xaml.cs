/*
 * Builds the main window: it binds a new MainViewModel as data context and titles itself with the
 * assembly's revision number and a random quote. It also calls overallControl.stop when the
 * application exits. Links in the window open through the shell.
 */
using MahApps.Metro.Controls;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace sACNominator
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : MetroWindow
    {
        public Window1()
        {
            InitializeComponent();
            DataContext = new ViewModels.MainViewModel();
            System.Version? myInternalVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string? versionNumber = $"v." + (myInternalVersion != null ? myInternalVersion.Revision.ToString() : "0");
            Title = $"The sACNominator {versionNumber} - {getQuote()}";
            // Subscribing to Application.Exit makes overallControl.stop run during shutdown.
            Application.Current.Exit += Current_Exit;
        }

        private void Current_Exit(object sender, System.Windows.ExitEventArgs e)
        {
            overallControl.stop();
        }

        private void Jalromex_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            openWebLink(e.Uri.AbsoluteUri);
        }

        public void openWebLink(string url)
        {
            try
            {
                // UseShellExecute is required on .NET Core for a URL to open in the default
                // handler; any launch failure is swallowed, so the window keeps running.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Nothing to do here.
            }
        }

        private string getQuote()
        {
            string[] quotes = {
                "Nice night for a walk.",
                "Your clothes - give them to me, now.",
                "Phased plasma rifle in the 40-watt range.",
                "I have prepared well for this fight.",
                "I have to stay functional until my mission is complete.",
                "Hasta la vista, baby.",
                "No problemo.",
                "Terminated.",
                "Why?",
                "I need a vacation.",
                "Let me try mine."
            };

            Random random = new Random();
            // Next(Length) returns 0 to Length − 1, so every index is valid.
            int index = random.Next(quotes.Length);

            return quotes[index];
        }
    }
}
