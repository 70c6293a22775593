// Stand-in for Visual Studio's shell types (Microsoft.VisualStudio.Shell.15.0). The NuGet package
// holds reference assemblies only, and the real implementation is part of Visual Studio itself, the
// host that loads VsMcpPackage. This is the plain version the devenv stand-in (stubs/devenv) uses:
// the members the extension calls, with the same namespaces and names (UIContextGuids80 comes from
// the Microsoft.VisualStudio.Interop package).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    public static class ThreadHelper
    {
        /// <summary>The host's context, whose main thread is the UI thread.</summary>
        public static JoinableTaskContext JoinableTaskContext { get; set; }

        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            if (JoinableTaskContext == null || !JoinableTaskContext.IsOnMainThread)
                throw new COMException(callerMemberName + " must be called on the UI thread.", unchecked((int)0x8001010E)); // RPC_E_WRONG_THREAD
        }
    }

    public class ServiceProgressData
    {
    }

    public abstract class AsyncPackage : IDisposable
    {
        private object _dte;

        public JoinableTaskFactory JoinableTaskFactory { get; private set; }

        public Task<object> GetServiceAsync(Type serviceType)
        {
            return Task.FromResult(serviceType == typeof(EnvDTE.DTE) ? _dte : null);
        }

        /// <summary>What Visual Studio does to load a package: hand it the services and call
        /// InitializeAsync, here from a background thread.</summary>
        public Task LoadAsync(object dte, CancellationToken cancellationToken)
        {
            _dte = dte;
            JoinableTaskFactory = new JoinableTaskFactory(ThreadHelper.JoinableTaskContext);
            return Task.Run(() => InitializeAsync(cancellationToken, new Progress<ServiceProgressData>()));
        }

        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    [Flags]
    public enum PackageAutoLoadFlags
    {
        None = 0,
        SkipWhenUIContextRulesActive = 1,
        BackgroundLoad = 2,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUiContextGuid, PackageAutoLoadFlags flags)
        {
        }
    }
}
