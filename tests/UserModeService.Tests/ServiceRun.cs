using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HidService;
using UserModeService;
using Xunit;

// The tests share the environment, the console and the encoder's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UserModeService.Tests
{
    /// <summary>
    /// Runs a DriverService through ServiceBase.RunServices, as Program.Main does, on stand-in
    /// devices in a temporary folder, with its controls given through Console.SetIn.
    /// </summary>
    sealed class ServiceRun : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        public const uint Transfer = 0, TransferContinue = 1, Connect = 2, Disconnect = 3;

        public readonly string Devices = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly DriverService Service = new DriverService();
        private readonly BlockingCollection<string> Controls = new BlockingCollection<string>();
        private readonly Thread Runner;
        private int RequestCount;

        public ServiceRun(params string[] devices)
        {
            Directory.CreateDirectory(Devices);
            foreach (string device in devices)
            {
                AddDevice(device);
            }
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", Devices);
            Console.SetIn(new ControlReader(Controls));
            Runner = new Thread(() => ServiceBase.RunServices(new ServiceBase[] { Service }));
            Runner.Start();
        }

        public string AddDevice(string device)
        {
            return Directory.CreateDirectory(Path.Combine(Devices, device)).FullName;
        }

        public void Control(string control)
        {
            Controls.Add(control);
        }

        /// <summary>
        /// Sends stop and tells whether RunServices returned.
        /// </summary>
        public bool Stop()
        {
            if (!Controls.IsAddingCompleted)
            {
                Controls.Add("stop");
                Controls.CompleteAdding();
            }
            return Runner.Join(Timeout);
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Devices, true);
        }

        /// <summary>
        /// Drops a request into a device folder as the driver hands it over, and returns the answer.
        /// </summary>
        public byte[] Request(string device, uint request, byte[] data)
        {
            string name = Path.Combine(Devices, device, (++RequestCount).ToString("D4"));
            byte[] header = new[] { request, 5000u, (uint)data.Length }.SelectMany(BitConverter.GetBytes).ToArray();
            File.WriteAllBytes(name + ".tmp", header.Concat(data).ToArray());
            File.Move(name + ".tmp", name + ".req");
            WaitFor(() => File.Exists(name + ".rsp"));
            return File.ReadAllBytes(name + ".rsp");
        }

        public static byte[] ConnectData(uint connectBy, string address)
        {
            return BitConverter.GetBytes(connectBy).Concat(Encoding.Unicode.GetBytes(address + "\0")).ToArray();
        }

        public string[] IoctlLog(string device)
        {
            string log = Path.Combine(Devices, device, "ioctl.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > Timeout)
                {
                    throw new TimeoutException("The condition was not met in time");
                }
                Thread.Sleep(50);
            }
        }

        private class ControlReader : TextReader
        {
            private readonly BlockingCollection<string> Lines;

            public ControlReader(BlockingCollection<string> lines)
            {
                Lines = lines;
            }

            public override string ReadLine()
            {
                string line;
                return Lines.TryTake(out line, -1) ? line : null;
            }
        }
    }
}
