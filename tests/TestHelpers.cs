using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using VrdDevice;

namespace Tests
{
    static class TestHelpers
    {
        // Every test runs in one new temp folder: PriteTor's Control and the library's log folders land there.
        [ModuleInitializer]
        internal static void UseTempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "vrd-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            // The library keeps endless loops on pool threads; the stand-ins must not wait behind them.
            ThreadPool.SetMinThreads(64, 64);
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }
    }

    // Two linked pseudo-terminals from socat: what one end writes, the other reads.
    sealed class SocatPair : IDisposable
    {
        private readonly Process socat;

        public SocatPair()
        {
            var name = Path.Combine(Path.GetTempPath(), "vrd-" + Guid.NewGuid().ToString("N"));
            DevicePath = name + "-device";
            PortPath = name + "-port";
            socat = Process.Start("socat", $"pty,raw,echo=0,link={DevicePath} pty,raw,echo=0,link={PortPath}");
            if (!TestHelpers.WaitFor(() => File.Exists(DevicePath) && File.Exists(PortPath)))
            {
                throw new InvalidOperationException("socat made no pair");
            }
        }

        public string DevicePath { get; }
        public string PortPath { get; }
        public VrdDeviceStub Device { get; private set; }

        // The stand-in adapter on the device end.
        public SocatPair WithDevice(string serial)
        {
            Device = new VrdDeviceStub(serial);
            Device.Start(DevicePath);
            return this;
        }

        public void Dispose()
        {
            Device?.Stop();
            socat.Kill();
            socat.WaitForExit();
        }
    }
}
