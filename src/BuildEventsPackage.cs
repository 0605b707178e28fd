using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using EnvDTE80;

namespace FenriVan
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </para>
    /// <para>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    /// </para>
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)] // Info on this package for Help/About
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(BuildEventsPackage.PackageGuidString)]
    public sealed class BuildEventsPackage : AsyncPackage
    {
        /// <summary>
        /// BuildEventsPackage GUID string.
        /// </summary>
        public const string PackageGuidString = "90d6e709-5902-4603-8f56-3b4cdaaa784f";

        /// <summary>
        /// Each shell object is resolved lazily, on first use rather than in the constructor, and
        /// is then reused for the lifetime of the package.
        /// </summary>
        readonly Lazy<DTE2> _dte;
        readonly Lazy<Events> _events;
        /// <summary>
        /// The BuildEvents object is kept in a field so the event subscriptions stay attached; a
        /// DTE events object held only in a local can be collected, and its events then stop
        /// firing.
        /// </summary>
        readonly Lazy<BuildEvents> _buildEvents;
        readonly Lazy<IVsOutputWindow> _outWindow;
        readonly Lazy<IVsOutputWindowPane> _buildPane;
        public BuildEventsPackage()
        {
            _dte = new Lazy<DTE2>(() => ServiceProvider.GlobalProvider.GetService(typeof(DTE)) as DTE2);
            _events = new Lazy<Events>(() => _dte.Value.Events);
            _buildEvents = new Lazy<BuildEvents>(() => _events.Value.BuildEvents);
            _outWindow = new Lazy<IVsOutputWindow>(() => Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow);
            _buildPane = new Lazy<IVsOutputWindowPane>(() =>
            {
                // The returned HRESULT is not checked; RunPSScript writes nothing when the pane it
                // receives is null.
                _outWindow.Value.GetPane(VSConstants.GUID_BuildOutputWindowPane, out var pane);
                return pane;
            });
        }

        #region Package Members

        /// <summary>
        /// Initializes the package.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // When initialized asynchronously, we *may* be on a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // Subscribing after the switch to the main thread keeps the DTE calls on the UI
            // thread, which the handlers assert.
            _buildEvents.Value.OnBuildDone += new _dispBuildEvents_OnBuildDoneEventHandler(DoBuildEnd);
            _buildEvents.Value.OnBuildBegin += new _dispBuildEvents_OnBuildBeginEventHandler(DoBuildBegin);
        }

        private void DoBuildEnd(vsBuildScope Scope, vsBuildAction Action)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DoBuildEnd));

            var solution = _dte.Value.Solution;
            if (solution == null)
                return;

            // The script sits beside the solution file: for C:\src\App.sln this is
            // C:\src\_postbuild.ps1. It runs synchronously, so the handler returns only after the
            // script finishes.
            var fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(solution.FullName), "_postbuild.ps1");
            if (System.IO.File.Exists(fileName) == true)
            {
                new RunPSScript(fileName, _buildPane.Value).RunScript();
            }
        }

        private void DoBuildBegin(vsBuildScope Scope, vsBuildAction Action)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DoBuildBegin));

            var solution = _dte.Value.Solution;
            if (solution == null)
                return;

            // Same lookup as DoBuildEnd, but for _prebuild.ps1 when a build begins.
            var fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(solution.FullName), "_prebuild.ps1");
            if (System.IO.File.Exists(fileName) == true)
            {
                new RunPSScript(fileName, _buildPane.Value).RunScript();
            }
        }

        #endregion
    }
}
