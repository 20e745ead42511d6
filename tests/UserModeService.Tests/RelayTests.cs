using System;
using System.IO;
using System.Linq;
using EncoderStandin;
using Microsoft.Win32;
using Xunit;

namespace UserModeService.Tests
{
    /// <summary>
    /// The service with two stand-in devices, a and b, relaying to the stand-in encoder.
    /// </summary>
    public class RelayTests : IDisposable
    {
        private static readonly byte[] Success = { 0, 0, 0, 0 };
        private static readonly byte[] Failure = { 0x01, 0x00, 0x00, 0xC0 };
        private static readonly byte[] NotConnected = { 0x9D, 0x00, 0x00, 0xC0 };
        private static readonly byte[] XfrBlock = { 0x6F, 0, 0, 0, 0, 0, 1, 0, 0, 0 };
        private static readonly byte[] NoCard = { 0, 0, 0, 0, 1 };
        private static readonly byte[] ByAddress = ServiceRun.ConnectData(0, "127.0.0.1");

        private static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private readonly Encoder Encoder = new Encoder(22222, "0012ABCD");
        private readonly ServiceRun Run;

        public RelayTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
            Encoder.Start();
            Run = new ServiceRun("a", "b");
        }

        public void Dispose()
        {
            Run.Dispose();
            Encoder.Stop();
        }

        private void WaitForIoctl(string device, string line)
        {
            ServiceRun.WaitFor(() => Run.IoctlLog(device).Contains(line));
        }

        [Fact]
        public void ConnectsByAddressAndFindsABusyEncoder()
        {
            Assert.Equal(NoCard, Run.Request("a", ServiceRun.Connect, ByAddress));
            Assert.Equal(new byte[] { 0x06, 0x00, 0x00, 0xC1 }, Run.Request("b", ServiceRun.Connect, ByAddress));
        }

        [Fact]
        public void ConnectsByPrinterName()
        {
            using (RegistryKey printer = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\Card Printer"))
            using (RegistryKey port = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\IP_127.0.0.1"))
            {
                printer.SetValue("Port", "IP_127.0.0.1");
                port.SetValue("IPAddress", "127.0.0.1");
            }
            Assert.Equal(NoCard, Run.Request("a", ServiceRun.Connect, ServiceRun.ConnectData(1, "Card Printer")));
        }

        [Fact]
        public void TransfersCcidMessagesAndPatchesTheSerialNumber()
        {
            Encoder.Command("insert");
            Run.Request("a", ServiceRun.Connect, ByAddress);

            byte[] xfrBlock = { 0x6F, 2, 0, 0, 0, 0, 7, 0, 0, 0, 0x01, 0x02 };
            byte[] reply = Run.Request("a", ServiceRun.Transfer, xfrBlock);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x80, 4, 0, 0, 0, 0, 7, 0, 0, 0, 0x01, 0x02, 0x90, 0x00 }, reply);
            Assert.Equal(reply, Run.Request("a", ServiceRun.TransferContinue, new byte[0]));

            byte[] serialEscape = { 0x6B, 1, 0, 0, 0, 0, 8, 0, 0, 0, 0xC4 };
            reply = Run.Request("a", ServiceRun.Transfer, serialEscape);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x83, 5, 0, 0, 0, 0, 8, 0, 0, 0, 0xC4, 0x00, 0x12, 0xAB, 0xCD }, reply);

            // A time extension frame before the reply, in the same message, is skipped.
            Encoder.Command("extend");
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x80, 4, 0, 0, 0, 0, 7, 0, 0, 0, 0x01, 0x02, 0x90, 0x00 }, Run.Request("a", ServiceRun.Transfer, xfrBlock));

            // A connection that the encoder closed is not taken for an open one.
            Encoder.Command("close");
            Assert.Equal(NotConnected, Run.Request("a", ServiceRun.Transfer, xfrBlock));
        }

        [Fact]
        public void DisconnectFreesTheEncoder()
        {
            Run.Request("a", ServiceRun.Connect, ByAddress);
            Assert.Equal(Success, Run.Request("a", ServiceRun.Disconnect, new byte[0]));
            Assert.Equal(NoCard, Run.Request("b", ServiceRun.Connect, ByAddress));
        }

        [Fact]
        public void TellsTheDriverWhenAKeepAliveFails()
        {
            Run.Request("a", ServiceRun.Connect, ByAddress);
            Encoder.Command("expire");
            WaitForIoctl("a", "3411 e8030000");
        }

        [Fact]
        public void PassesCardEventsOnAsTracking()
        {
            Run.Request("a", ServiceRun.Connect, ByAddress);
            Encoder.Command("insert");
            WaitForIoctl("a", "3421");
            Encoder.Command("remove");
            WaitForIoctl("a", "3422");

            // A card event right behind an answer, in the same segment, is a message of its own.
            Encoder.Command("insert late");
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x80, 2, 0, 0, 0, 0, 1, 0, 0, 0, 0x90, 0x00 }, Run.Request("a", ServiceRun.Transfer, XfrBlock));
            ServiceRun.WaitFor(() => Run.IoctlLog("a").Count(line => line == "3421") == 2);
        }

        [Fact]
        public void DisconnectsOnSuspendAndReconnectsOnResume()
        {
            Run.Request("a", ServiceRun.Connect, ByAddress);
            Run.Control("suspend");
            WaitForIoctl("a", "3411 10270000");
            Run.Control("resume");
            WaitForIoctl("a", "3410 10270000");
            Assert.Empty(Run.IoctlLog("b"));
        }

        [Fact]
        public void AnswersConnectMistakesWithAnError()
        {
            Assert.Equal(Failure, Run.Request("a", ServiceRun.Connect, ServiceRun.ConnectData(2, "127.0.0.1")));
            Assert.Equal(Failure, Run.Request("a", ServiceRun.Connect, ServiceRun.ConnectData(0, "card-printer")));
            Assert.Equal(Failure, Run.Request("a", ServiceRun.Connect, ServiceRun.ConnectData(1, "No Such Printer")));
        }
    }
}
