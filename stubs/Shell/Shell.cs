// Stand-in for the Visual Studio shell framework (Microsoft.VisualStudio.Shell), which runs only
// inside Visual Studio: the members that the package calls, answering from what the host sites.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio
{
    public static class VSConstants
    {
        public static readonly Guid GUID_BuildOutputWindowPane = new Guid("1BD8A850-02D1-11d1-BEE7-00A0C913D1F8");
    }
}

namespace Microsoft.VisualStudio.Shell
{
    public class ServiceProvider : IServiceProvider
    {
        readonly IServiceProvider _site;
        ServiceProvider(IServiceProvider site) => _site = site;

        public static ServiceProvider GlobalProvider { get; private set; }

        public static ServiceProvider CreateFromSetSite(IServiceProvider site) => GlobalProvider = new ServiceProvider(site);

        public object GetService(Type serviceType) => _site.GetService(serviceType);
    }

    public static class ThreadHelper
    {
        /// <summary>Set by the host from the JoinableTaskContext it made on its UI thread.</summary>
        public static JoinableTaskFactory JoinableTaskFactory { get; set; }

        /// <summary>
        /// The caller's name must be passed here, unlike the shell's ThreadHelper, where it is an
        /// optional parameter filled in through CallerMemberName.
        /// </summary>
        public static void ThrowIfNotOnUIThread(string callerMemberName)
        {
            if (!JoinableTaskFactory.Context.IsOnMainThread)
                throw new COMException($"{callerMemberName} must be called on the UI thread.", unchecked((int)0x8001010E)); // RPC_E_WRONG_THREAD
        }
    }

    public abstract class Package
    {
        public static object GetGlobalService(Type serviceType) => ServiceProvider.GlobalProvider.GetService(serviceType);
    }

    public abstract class AsyncPackage : Package
    {
        public JoinableTaskFactory JoinableTaskFactory => ThreadHelper.JoinableTaskFactory;

        /// <summary>The host's entry, as the shell's IAsyncLoadablePackageInitialize.Initialize.</summary>
        public Task Initialize(CancellationToken cancellationToken) => InitializeAsync(cancellationToken, new Progress<ServiceProgressData>());

        /// <summary>
        /// Here the base initialization does nothing and finishes at once.
        /// </summary>
        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress) => Task.CompletedTask;
    }

    public class ServiceProgressData
    {
    }

    public enum PackageAutoLoadFlags
    {
        BackgroundLoad
    }

    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
            ProductName = productName;
            ProductDetails = productDetails;
            ProductId = productId;
        }

        public string ProductName { get; }
        public string ProductDetails { get; }
        public string ProductId { get; }
        public int IconResourceID { get; set; }
    }

    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUiContextGuid, PackageAutoLoadFlags flags)
        {
            CmdUiContextGuid = cmdUiContextGuid;
            Flags = flags;
        }

        public string CmdUiContextGuid { get; }
        public PackageAutoLoadFlags Flags { get; }
    }
}
