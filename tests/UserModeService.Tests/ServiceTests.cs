/*
 * Runs a DriverService through ServiceRun against simulated devices, sends requests, and checks
 * the replies and the worker thread behind each device.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using DriverControl;
using Xunit;

namespace UserModeService.Tests
{
    public class ServiceTests
    {
        private static readonly byte[] NotConnected = { 0x9D, 0x00, 0x00, 0xC0 };
        private static readonly byte[] Failure = { 0x01, 0x00, 0x00, 0xC0 };
        private static readonly byte[] XfrBlock = { 0x6F, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0x42 };

        [Fact]
        public void ServesAPresentDeviceUntilStopped()
        {
            using (ServiceRun run = new ServiceRun("a"))
            {
                Assert.Equal(NotConnected, run.Request("a", ServiceRun.Transfer, XfrBlock));
                // A request code other than Transfer, sent with an empty payload, is expected to
                // return the Failure reply.
                Assert.Equal(Failure, run.Request("a", 7, new byte[0]));
                Assert.True(run.Stop());
            }
        }

        [Fact]
        public void ServesAddedDevicesAndANewWorkerForAReaddedOne()
        {
            using (ServiceRun run = new ServiceRun("a"))
            {
                run.Request("a", ServiceRun.Transfer, XfrBlock);
                string path = run.AddDevice("b");
                Assert.Equal(NotConnected, run.Request("b", ServiceRun.Transfer, XfrBlock));

                // The worker list sits in a non-public field, so it is read by reflection. The
                // lambda locks the list while searching, because the service removes entries as
                // devices go away.
                ArrayList workers = ((EnumDriverThread)typeof(DriverService)
                    .GetField("EnumThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run.Service)).DriverList;
                System.Func<DriverThread> worker = () => { lock (workers) { return workers.Cast<DriverThread>().FirstOrDefault(w => w.DeviceName == path); } };
                DriverThread first = worker();
                // Deleting the device folder removes the device. The test waits until its worker
                // leaves the list, then checks that the thread has ended.
                Directory.Delete(path, true);
                ServiceRun.WaitFor(() => worker() == null);
                Assert.False(first.IsAlive);

                run.AddDevice("b");
                Assert.Equal(NotConnected, run.Request("b", ServiceRun.Transfer, XfrBlock));
                // Re-adding "b" must be served by a fresh worker, not the ended one.
                Assert.NotSame(first, worker());
            }
        }
    }
}
