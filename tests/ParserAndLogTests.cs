/*
 * DiagDataBuffers are filled with hand-built frames, and DiagDataParser is run over them to check
 * its events and decoded log entries. The two file loggers are then checked: LogWriterToFile,
 * which writes the packet log under the VRDControl logs folder, and LogFileWriter, which writes
 * timestamped lines. The put helper builds each frame with the adapter's header and checksum, so
 * no port is needed. RecordingLogger collects AppendLog calls under a lock and marks when it is
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VrdClassLib;
using Xunit;
using static VrdClassLib.DiagDataParser;

namespace Tests
{
    public class ParserAndLogTests
    {
        /// <summary>
        /// DiagDataBuffers is created through this subclass with 4096 as the buffer size. Every
        /// frame a test puts must fit in that space.
        /// </summary>
        class Buffers : DiagDataBuffers
        {
            public Buffers() : base(4096)
            {
            }
        }

        class RecordingLogger : IDiagDataLogger
        {
            public readonly List<(PACK_SENDER, byte, string, string)> Entries = new List<(PACK_SENDER, byte, string, string)>();
            public bool Stopped;

            public void Start()
            {
            }

            public void Stop() => Stopped = true;

            public void AppendLog(PACK_SENDER sender, byte packType, string packInterface, string packData)
            {
                lock (Entries) Entries.Add((sender, packType, packInterface, packData));
            }
        }

        /// <summary>
        /// put writes 0x99, the payload length, the type, and their byte sum as checksum, then the
        /// payload, and returns the index just past the frame. For type 0x01 with 3 bytes the
        /// checksum is 0x99 + 3 + 1 = 0x9D.
        /// </summary>
        static int put(byte[] buffer, int pointer, byte type, params byte[] payload)
        {
            var frame = new byte[] { 0x99, (byte)payload.Length, type, (byte)(0x99 + payload.Length + type) }.Concat(payload).ToArray();
            frame.CopyTo(buffer, pointer);
            return pointer + frame.Length;
        }

        [Fact]
        public void ParserRaisesEventsAndLogsDecodedPackets()
        {
            var buffers = new Buffers();
            var veh = buffers.DataFromVehBuffer;
            int p = put(veh, 0, 0x01, 0x11, 0x22, 0x33);
            p = put(veh, p, 0x0A, 0x81);
            p = put(veh, p, 0x49, 3, 1);
            p = put(veh, p, 0x10, 0x00, 0x00, 0x00, 0xFC, 0x02, 0x01, 0x0D);
            p = put(veh, p, 0x20, 0x8C, 0x9F, 0xD9, 0xC6, 0xAA, 0xBB);
            p = put(veh, p, 0x40, 0xAA, 0x80, 0x81);
            p = put(veh, p, 0x80, DeviceCMD.IGNITION, 0x01);
            // The ping frame is back-dated by 200 ms and put twice in a row. The asserts expect
            // one OnNewPingData value of at least 199 ms, but two +PING log entries.
            var sent = DateTime.Now.AddMilliseconds(-200);
            var ping = DeviceCMD.Get_CMD_PING_Array(sent);
            ping.CopyTo(veh, p);
            ping.CopyTo(veh, p + ping.Length);
            // A STOP_DIAG system frame closes the vehicle stream. The test waits on
            // stopDiagCmdReceived to know parsing reached it.
            p = put(veh, p + 2 * ping.Length, 0x80, DeviceCMD.STOP_DIAG);
            // The VCI buffer holds a single CAN frame, expected to be logged as "7E0:01:41" with
            // sender vci.
            int r = put(buffers.DataFromVciBuffer, 0, 0x10, 0x00, 0x00, 0x00, 0xFC, 0x41);

            var parser = new DiagDataParser();
            var txTypes = new List<byte>();
            var rxTypes = new List<byte>();
            var pings = new List<int>();
            bool? ignition = null;
            bool stopped = false;
            parser.OnNewTxData += txTypes.Add;
            parser.OnNewRxData += rxTypes.Add;
            parser.OnNewPingData += pings.Add;
            parser.OnIgnStateChanged += state => ignition = state;
            parser.stopDiagCmdReceived += () => stopped = true;
            var logger = new RecordingLogger();
            // The pointers mark how far each buffer is filled. They are set before StartParsing so
            // the parser sees all the frames.
            buffers.DataFromVehPointer = p;
            buffers.DataFromVciPointer = r;
            parser.StartParsing(buffers, logger);

            Assert.True(TestHelpers.WaitFor(() => stopped && rxTypes.Count == 1));
            parser.Stop();
            // Stopping the parser is expected to stop the logger it was given.
            Assert.True(TestHelpers.WaitFor(() => logger.Stopped));

            // Tx types are expected as reported, not as put: the 0x0A frame comes out as 0x02
            // (FAST_INIT) and the 0x49 frame as 0x01 (5BAUD_INIT). The system frames raise no Tx
            // event.
            Assert.Equal(new byte[] { 0x01, 0x02, 0x01, 0x10, 0x20, 0x40 }, txTypes);
            Assert.Equal(new byte[] { 0x10 }, rxTypes);
            Assert.True(ignition);
            Assert.InRange(Assert.Single(pings), 199, 5000);
            var vehEntries = logger.Entries.Where(e => e.Item1 == PACK_SENDER.veh).ToList();
            Assert.Equal(new (PACK_SENDER, byte, string, string)[]
            {
                (PACK_SENDER.veh, 0x01, "KLN_2", "3 = 11 22 33 "),
                (PACK_SENDER.veh, 0x02, "KLN_3", "FAST_INIT:1 = 81 "),
                (PACK_SENDER.veh, 0x01, "KLN_2", "5BAUD_INIT: bit#3 val=1"),
                (PACK_SENDER.veh, 0x10, "CAN_1", "7E0:03:02010D"),
                (PACK_SENDER.veh, 0x20, "CAN_2", "18DB33F1:02:AABB"),
                (PACK_SENDER.veh, 0x40, "J1708 = ", "AA 80 81 "),
                (PACK_SENDER.veh, 0x80, "+IGNI", "ON"),
            }, vehEntries.Take(7));
            Assert.Equal(new[] { "+PING", "+PING" }, vehEntries.Skip(7).Select(e => e.Item3));
            Assert.Contains((PACK_SENDER.vci, (byte)0x10, "CAN_1", "7E0:01:41"), logger.Entries);

            // Without a logger the same traffic is parsed to the end.
            var unlogged = new DiagDataParser();
            bool unloggedStopped = false;
            unlogged.stopDiagCmdReceived += () => unloggedStopped = true;
            // A null logger must not stop parsing: the same buffers are read again up to
            // STOP_DIAG.
            unlogged.StartParsing(buffers, null);
            Assert.True(TestHelpers.WaitFor(() => unloggedStopped));
            unlogged.Stop();
        }

        [Fact]
        public void PacketLogWritesOneLineAnEntry()
        {
            var logger = new LogWriterToFile();
            logger.Start();
            logger.AppendLog(PACK_SENDER.veh, 0x01, "KLN_2", "3 = 11 22 33 ");
            logger.AppendLog(PACK_SENDER.vci, 0x10, "CAN_1", "7E0:01:41");
            logger.Stop();

            // Each line is sender, time with milliseconds, then interface and data joined by " =
            // ". Sender is "Veh" or "VCi".
            var lines = File.ReadAllLines(newestPacketLog());
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^Veh > \d\d:\d\d:\d\d\.\d{3} > KLN_2 = 3 = 11 22 33 $", lines[0]);
            Assert.Matches(@"^VCi > \d\d:\d\d:\d\d\.\d{3} > CAN_1 = 7E0:01:41$", lines[1]);

            // Started again, it writes only what came after.
            logger.Start();
            logger.AppendLog(PACK_SENDER.veh, 0x10, "CAN_1", "7E0:01:42");
            logger.Stop();
            // The second Start writes to a new file, which newestPacketLog finds by last write
            // time.
            Assert.EndsWith("7E0:01:42", Assert.Single(File.ReadAllLines(newestPacketLog())));
        }

        static readonly string packetLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\VRDControl\\logs";

        /// <summary>
        /// The file last written in the folder is taken, so each test reads the log its own logger
        /// just wrote.
        /// </summary>
        static string newestPacketLog() => new DirectoryInfo(packetLogFolder).GetFiles().OrderBy(f => f.LastWriteTimeUtc).Last().FullName;

        [Fact]
        public void PacketLogOnAFullDiskStops()
        {
            Directory.CreateDirectory(packetLogFolder);
            // The log file names of the next seconds lead to a full disk.
            var names = Enumerable.Range(0, 5).Select(s => Path.Combine(packetLogFolder, DateTime.Now.AddSeconds(s).ToString("dd.MM.yyyy HH-mm-ss") + ".txt")).ToList();
            // An existing file is deleted first because File.CreateSymbolicLink throws when the
            // path exists. Links to /dev/full make every write fail with no space left. Five names
            // cover the logger starting a few seconds later.
            names.ForEach(name => { File.Delete(name); File.CreateSymbolicLink(name, "/dev/full"); });
            try
            {
                var logger = new LogWriterToFile();
                logger.Start();
                for (int i = 0; i < 2000; i++)
                {
                    logger.AppendLog(PACK_SENDER.veh, 0x01, "KLN_2", "1 = " + i);
                }
                // Stop runs on a task so that a hang fails the test after 5 s instead of blocking
                // it.
                Assert.True(Task.Run(logger.Stop).Wait(5000));
            }
            finally
            {
                // The links are removed even when the test fails, so later packet log tests get
                // real files.
                names.ForEach(File.Delete);
            }
        }

        [Fact]
        public void TimestampedLogHoldsEveryEntryAfterStop()
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "timestamped") + Path.DirectorySeparatorChar;
            // The folder ends with a separator and the file name starts with "vrd_". Assert.Single
            // below expects this logger's file to be the only one there.
            var writer = new LogFileWriter(folder, "vrd_");
            writer.StartLogging();
            writer.AppendLog("first");
            writer.AppendLog("second");
            writer.StopLogging();

            var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(folder)));
            Assert.Equal(2, lines.Length);
            // Timestamped lines read day.month.year_hour:minute:second.milliseconds, then " > "
            // and the text, one line per AppendLog.
            Assert.Matches(@"^\d\d\.\d\d\.\d{4}_\d\d:\d\d:\d\d\.\d{3} > first$", lines[0]);
            Assert.Matches(@"^\d\d\.\d\d\.\d{4}_\d\d:\d\d:\d\d\.\d{3} > second$", lines[1]);
        }
    }
}
