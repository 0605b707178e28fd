// Stand-in for Visual Studio: the host's part for the build-events package and no more. It sites
// the DTE and the output window, loads the package once the solution is open, runs one build and
// prints what the package wrote into the Build pane.
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using FenriVan;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace VisualStudio
{
    public static class Program
    {
        public static void Main(string[] args) => Console.Write(Build(args[0]));

        /// <summary>Opens the solution, builds it on this thread as the UI thread, and answers the Build pane's text.</summary>
        public static string Build(string solutionFile)
        {
            var ui = new SingleThreadedSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            var context = new JoinableTaskContext();
            ThreadHelper.JoinableTaskFactory = context.Factory;

            Delegate buildBegin = null, buildDone = null;
            var buildPane = new StringBuilder();
            var solution = Stand.For<Solution>((name, args) => name switch
            {
                "get_FullName" => System.IO.Path.GetFullPath(solutionFile),
                _ => throw new NotImplementedException(name),
            });
            var buildEvents = Stand.For<BuildEvents>((name, args) => name switch
            {
                "add_OnBuildBegin" => buildBegin = Delegate.Combine(buildBegin, (Delegate)args[0]),
                "add_OnBuildDone" => buildDone = Delegate.Combine(buildDone, (Delegate)args[0]),
                _ => throw new NotImplementedException(name),
            });
            var events = Stand.For<Events>((name, args) => name switch
            {
                "get_BuildEvents" => buildEvents,
                _ => throw new NotImplementedException(name),
            });
            var dte = Stand.For<DTE2>((name, args) => name switch
            {
                "get_Solution" => solution,
                "get_Events" => events,
                _ => throw new NotImplementedException(name),
            });
            var pane = Stand.For<IVsOutputWindowPane>((name, args) =>
            {
                if (name == "OutputString")
                    buildPane.Append(args[0]);
                else if (name != "Activate")
                    throw new NotImplementedException(name);
                return 0;
            });
            var outputWindow = Stand.For<IVsOutputWindow>((name, args) =>
            {
                if (name != "GetPane" || (Guid)args[0] != Microsoft.VisualStudio.VSConstants.GUID_BuildOutputWindowPane)
                    throw new NotImplementedException(name);
                args[1] = pane;
                return 0;
            });
            ServiceProvider.CreateFromSetSite(Stand.For<IServiceProvider>((name, args) =>
                (Type)args[0] == typeof(DTE) ? dte : (Type)args[0] == typeof(SVsOutputWindow) ? outputWindow : null));

            // A solution is open: auto-load the package in the background.
            var package = new BuildEventsPackage();
            context.Factory.Run(() => Task.Run(() => package.Initialize(CancellationToken.None)));

            ((_dispBuildEvents_OnBuildBeginEventHandler)buildBegin)?.Invoke(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
            RunQueued(ui);
            ((_dispBuildEvents_OnBuildDoneEventHandler)buildDone)?.Invoke(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
            RunQueued(ui);
            return buildPane.ToString();
        }

        /// <summary>Lets the UI thread run all that is queued on it so far.</summary>
        static void RunQueued(SingleThreadedSynchronizationContext ui)
        {
            var frame = new SingleThreadedSynchronizationContext.Frame();
            ui.Post(_ => frame.Continue = false, null);
            ui.PushFrame(frame);
        }
    }

    /// <summary>An interface's stand-in whose every call is answered by one function of the member's name.</summary>
    public class Stand : DispatchProxy
    {
        Func<string, object[], object> _answer;

        protected override object Invoke(MethodInfo targetMethod, object[] args) => _answer(targetMethod.Name, args);

        public static T For<T>(Func<string, object[], object> answer)
        {
            var stand = Create<T, Stand>();
            ((Stand)(object)stand)._answer = answer;
            return stand;
        }
    }
}
