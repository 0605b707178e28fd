/*
 * Runs one PowerShell script file and writes what it produces to a Visual Studio output pane, each
 * line prefixed with the script's name. RunScript invokes the script synchronously: error records
 * reach the pane through the DataAdded handler as they are added, and result objects are printed
 * once Invoke returns. A null pane suppresses all output.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Management.Automation;

namespace FenriVan
{
    internal class RunPSScript
    {
        string _scriptFile;
        IVsOutputWindowPane _pane;
        public RunPSScript(string scriptFile, IVsOutputWindowPane pane)
        {
            _scriptFile = scriptFile;
            _pane = pane;
        }

        public void RunScript()
        {
            using (PowerShell ps = PowerShell.Create())
            {
                // The file path is added as a command, so PowerShell runs the script itself, with
                // no arguments.
                ps.AddCommand(_scriptFile);
                // Subscribing before Invoke lets errors reach the pane while the script is still
                // running.
                ps.Streams.Error.DataAdded += Error_DataAdded;
                var results = ps.Invoke();
                PrintResults(results);
            }
        }
        void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            // The sender is the error stream, and e.Index selects the record just added.
            var record = ((PSDataCollection<ErrorRecord>)sender)[e.Index];
            PrintRecordAsync(record);
        }
        private async Task PrintRecordAsync(ErrorRecord record)
        {
            if (_pane == null)
                return;

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Errors use the file name with its extension, while results drop it.
            _pane.OutputString($"{System.IO.Path.GetFileName(_scriptFile)}: {record}\r\n");
        }

        private void PrintResults(Collection<PSObject> results)
        {
            if (_pane == null)
                return;

            ThreadHelper.ThrowIfNotOnUIThread(nameof(PrintResults));

            foreach (var result in results)
            {
                _pane.OutputString($"{System.IO.Path.GetFileNameWithoutExtension(_scriptFile)}: {result}\r\n");
            }
            // Activate brings the pane forward after every result has been written.
            _pane.Activate();
        }
    }
}
