// Stand-in for Visual Studio (devenv): a plain host that lets the extension run. It runs a main (UI)
// thread, presents the IDE's automation objects (the DTE: solution, builds, Output and Error List
// windows, documents, debugger) through the EnvDTE interfaces, and loads VsMcpPackage as Visual
// Studio does. It is not Visual Studio: only what the extension calls is there.
//
//     devenv [path to .sln or .slnx]
//
// Runs until File.Exit or SIGINT/SIGTERM, then disposes the package and exits 0.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using VsMcp;

namespace Devenv
{
    public sealed class DevenvHost : IDisposable
    {
        readonly TaskCompletionSource<bool> _exit = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        VsMcpPackage _package;

        public static MainThread UiThread { get; private set; }
        internal Dte Dte { get; private set; }

        /// <summary>Completes when the IDE is told to exit (File.Exit).</summary>
        public Task Exited => _exit.Task;

        public static int Main(string[] args)
        {
            using (DevenvHost host = Start(args.FirstOrDefault()))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; host.Exit(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; host.Exit(); }))
                host.Exited.Wait();
            return 0;
        }

        /// <summary>Starts the IDE on a solution (or none) and loads the extension.</summary>
        public static DevenvHost Start(string solution)
        {
            var host = new DevenvHost();
            UiThread = new MainThread();
            ThreadHelper.JoinableTaskContext = new JoinableTaskContext(UiThread.Thread, UiThread);
            UiThread.Invoke(() =>
            {
                host.Dte = new Dte(host.Exit);
                if (!string.IsNullOrEmpty(solution)) host.Dte.Solution.Open(Path.GetFullPath(solution));
            });
            host._package = new VsMcpPackage();
            host._package.LoadAsync(Com.As<DTE2>(host.Dte), CancellationToken.None).GetAwaiter().GetResult();
            return host;
        }

        /// <summary>Ends the IDE shortly, so the call that asked for it is answered first.</summary>
        public void Exit()
        {
            Task.Delay(300).ContinueWith(_ => _exit.TrySetResult(true));
        }

        public void Dispose()
        {
            UiThread.Invoke(() =>
            {
                Dte.Debugger.Stop(false);
                _package.Dispose();
            });
            UiThread.Stop();
        }
    }

    /// <summary>The UI thread: a SynchronizationContext that runs what is posted to it in order.</summary>
    public sealed class MainThread : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();

        public MainThread()
        {
            Thread = new Thread(Pump) { Name = "Main thread", IsBackground = true };
            Thread.Start();
        }

        public Thread Thread { get; }

        void Pump()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception e) { Console.Error.WriteLine("devenv: " + e); }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            try { _queue.Add((d, state)); } catch (InvalidOperationException) { } // stopped
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
                done.Wait();
                if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Invoke(Action action) => Send(_ => action(), null);

        public void Stop() => _queue.CompleteAdding();
    }
}
