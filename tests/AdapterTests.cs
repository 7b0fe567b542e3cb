using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VrdClassLib;
using Xunit;

namespace Tests
{
    // The library against the stand-in adapter on a socat pair.
    public class AdapterTests
    {
        [Fact]
        public void ConnectsOnlyWhereTheAdapterAnswers()
        {
            using (var pair = new SocatPair().WithDevice("VRD00001"))
            {
                var worker = new ConfiguratorComportWorker();
                Assert.True(worker.Connect(pair.PortPath));
                Assert.Equal(pair.PortPath, worker.ConnectedPort);
                worker.Disconnect();
                // After Disconnect, a query gives false instead of reaching the port.
                Assert.False(worker.GetSerial());
            }
            using (var silent = new SocatPair())
            {
                // A port where nothing answers, and an empty port name, must both fail to connect.
                Assert.False(new ConfiguratorComportWorker().Connect(silent.PortPath));
            }
            Assert.False(new ConfiguratorComportWorker().Connect(""));
        }

        [Fact]
        public void PortScanEndsWhenCancelled()
        {
            var worker = new ConfiguratorComportWorker();
            // Connect with "AUTO" runs on a task. CancelConnection 300 ms later must make it
            // return false within 5 s.
            var scan = Task.Run(() => worker.Connect("AUTO"));
            Thread.Sleep(300);
            worker.CancelConnection();

            Assert.True(scan.Wait(5000));
            Assert.False(scan.Result);
        }

        [Fact]
        public void ReadsSerialFirmwareAndGsmInfo()
        {
            using var pair = new SocatPair().WithDevice("VRD00001");
            var worker = new DeviceComportWorker();
            Assert.True(worker.ConnectDevice(pair.PortPath));

            Assert.True(worker.GetSerial(out string serial));
            Assert.True(worker.GetFwVer(out string fwVer));
            Assert.True(worker.GetGsmInfo(out bool isOnline, out int signalQuality, out int connectionType, out int pingTime));
            Assert.Equal(("VRD00001", "1.2"), (serial, fwVer));
            Assert.Equal((true, 20, 3, 300), (isOnline, signalQuality, connectionType, pingTime));
        }

        [Fact]
        public void ConfigWrittenReadsBackEqual()
        {
            using var pair = new SocatPair().WithDevice("VRD00001");
            var worker = new DeviceComportWorker();
            Assert.True(worker.ConnectDevice(pair.PortPath));
            var written = new DeviceConfig
            {
                conn_type = 4, apn_auto = true, apn_name = "internet", apn_login = "user", apn_pass = "secret",
                wifi_ssid = "garage", wifi_pass = "pass1234", server_ip = new byte[] { 127, 0, 0, 1 }, port = 23337
            };

            Assert.True(worker.SetConfig(written));
            Assert.True(worker.GetConfig(out var read));
            Assert.Equal((written.conn_type, written.apn_auto, written.apn_name, written.apn_login, written.apn_pass, written.wifi_ssid, written.wifi_pass, written.port),
                (read.conn_type, read.apn_auto, read.apn_name, read.apn_login, read.apn_pass, read.wifi_ssid, read.wifi_pass, read.port));
            Assert.Equal(written.server_ip, read.server_ip);

            // A string that fills its whole field leaves no room for its terminator.
            written.wifi_ssid = new string('s', DeviceConfig.wifi_ssid_size);
            Assert.False(worker.SetConfig(written));
        }

        [Fact]
        public void ConfigStringEndsAtTheFirstTerminator()
        {
            // A GET_CONFIG answer is the command byte followed by the 132-byte config, hence 133
            // bytes and the extra 1 before each field offset.
            var answer = new byte[133];
            answer[0] = DeviceCMD.GET_CONFIG;
            // '\n' is the terminator here: "ab\ncd\n" must read as "ab", not as the whole field.
            Encoding.ASCII.GetBytes("ab\ncd\n").CopyTo(answer, 1 + (int)DeviceConfig.Offset.apn_name);

            Assert.True(DeviceConfig.CreateConfigFromAnswerArray(answer, out var config));
            Assert.Equal("ab", config.apn_name);
        }

        [Fact]
        public void FirmwareUpdateSendsEveryPart()
        {
            using var pair = new SocatPair().WithDevice("VRD00001");
            var worker = new DeviceComportWorker();
            Assert.True(worker.ConnectDevice(pair.PortPath));
            var progress = new List<int>();
            worker.fwUpdateProgressChanged += progress.Add;

            // 56 × 2048 bytes make 56 parts. One progress event is expected per part, and the last
            // one is 100.
            Assert.True(worker.UpdateFirmware(new byte[56 * 2048]));
            Assert.Equal(56, progress.Count);
            Assert.Equal(100, progress[55]);
        }

        [Fact]
        public void CommandFramesCarryTheHeaderChecksum()
        {
            // The header checksum is 0x99 + length + 0x80 kept to one byte. SET_CONFIG is 133
            // bytes long (the command plus 132 config bytes): 153 + 133 + 128 = 414, and 414 − 256
            // = 158 = 0x9E. For the 6-byte ping it is 153 + 6 + 128 = 287 → 31 = 0x1F.
            Assert.Equal(DeviceCMD.CMD_GET_SERIAL, DeviceCMD.GetCMDArray(DeviceCMD.CMD.GET_SERIAL, new byte[0], 0));
            Assert.Equal(new byte[] { 0x99, 133, 0x80, 0x9E, DeviceCMD.SET_CONFIG },
                DeviceCMD.GetCMDArray(DeviceCMD.CMD.SET_CONFIG, new byte[132], 132)[..5]);
            // The ping payload is the command, then hour, minute and second, then the milliseconds
            // little-endian: 300 = 0x012C gives 0x2C, 0x01.
            Assert.Equal(new byte[] { 0x99, 6, 0x80, 0x1F, DeviceCMD.PING, 13, 14, 15, 0x2C, 0x01 },
                DeviceCMD.Get_CMD_PING_Array(new DateTime(2026, 1, 1, 13, 14, 15, 300)));
        }

        [Fact]
        public void AnswerIsFoundAfterStrayBytesAndABadFrame()
        {
            using var pair = new SocatPair();
            using var deviceEnd = new SerialPort(pair.DevicePath, 921600, Parity.None, 8, StopBits.One);
            deviceEnd.Open();
            var worker = new DeviceComportWorker();
            Assert.True(worker.ConnectDevice(pair.PortPath));
            // Both frames say length 9 (command 0x01 plus 8 serial characters). Only the good
            // frame carries the right checksum: 153 + 9 + 128 = 290 → 0x22.
            var badFrame = new byte[] { 0x99, 0x09, 0x80, 0x00, 0x01 };
            var goodFrame = new byte[] { 0x99, 0x09, 0x80, 0x22, 0x01 };
            // Stray bytes come first, then the bad frame with its 8 bytes. The worker must skip
            // all of them and still find the answer that follows.
            deviceEnd.Write(new byte[] { 0x00, 0x42 }, 0, 2);
            deviceEnd.Write(badFrame, 0, badFrame.Length);
            deviceEnd.Write("BADFRAME");
            deviceEnd.Write(goodFrame, 0, goodFrame.Length);
            deviceEnd.Write("VRD00002");

            Assert.True(worker.GetSerial(out string serial));
            Assert.Equal("VRD00002", serial);
            // Nothing else is written to the device end, so a second query must give false.
            Assert.False(worker.GetSerial(out _));
        }
    }
}
