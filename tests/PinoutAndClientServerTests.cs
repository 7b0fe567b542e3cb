/*
 * Checks that DiagProfilePinoutCreator packs flag sets into the expected pinout byte and parses
 * each byte back. It also maps the CAN baud-rate constants to their names. ClientServerBase is run
 * through a small subclass against a one-shot TCP listener, to see a request go out as one JSON
 * line and a typed answer come back.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using VrdClassLib;
using Xunit;

namespace Tests
{
    public class PinoutTests
    {
        /// <summary>
        /// Each row is one flag set and the byte it must pack to. All flags false gives 0x00. ign_1
        /// alone gives 0x01, and can2_9_1 alone gives 0x04.
        /// </summary>
        [Theory]
        [InlineData(false, false, false, false, false, false, false, 0x00)]
        [InlineData(false, false, false, false, true, false, false, 0x01)]
        [InlineData(true, false, false, false, false, true, false, 0x0A)]
        [InlineData(false, true, false, false, false, false, false, 0x04)]
        [InlineData(false, false, true, false, false, false, true, 0x33)]
        [InlineData(false, false, false, true, true, false, false, 0x11)]
        public void PinoutByteRoundTrips(bool can2_11_3, bool can2_9_1, bool can2_12_13, bool j1708, bool ign_1, bool ign_3, bool ign_8, byte expected)
        {
            byte pinout = DiagProfilePinoutCreator.CreateDeviceConfigPinout(can2_11_3, can2_9_1, can2_12_13, j1708, ign_1, ign_3, ign_8);
            Assert.Equal(expected, pinout);

            // Parsing gives back each flag, plus a "No" flag per group.
            DiagProfilePinoutCreator.ParseDeviceConfigPinout(pinout, out bool p11_3, out bool p9_1, out bool p12_13, out bool can2No,
                out bool pJ1708, out bool j1708No, out bool p1, out bool p3, out bool p8, out bool ignNo);
            // A group's "No" flag is true exactly when none of its flags was given. For the
            // all-false row 0x00, can2No, j1708No and ignNo are all true.
            Assert.Equal((can2_11_3, can2_9_1, can2_12_13, j1708, !j1708), (p11_3, p9_1, p12_13, pJ1708, j1708No));
            Assert.Equal((ign_1, ign_3, ign_8, !(ign_1 || ign_3 || ign_8)), (p1, p3, p8, ignNo));
            Assert.Equal(!(can2_11_3 || can2_9_1 || can2_12_13), can2No);
        }

        [Fact]
        public void CanBaudrateNames()
        {
            Assert.Equal(new[] { "125", "250", "500", "1000" },
                new[] { CAN_BAUD.CAN_BAUDRATE_125, CAN_BAUD.CAN_BAUDRATE_250, CAN_BAUD.CAN_BAUDRATE_500, CAN_BAUD.CAN_BAUDRATE_1000 }
                    .Select(b => DiagProfilePinoutCreator.CanBaudrateDict[b]));
        }
    }

    public class ClientServerBaseTests
    {
        public class Question
        {
            public string Text { get; set; }
        }

        public class Answer
        {
            public string Text { get; set; }
            public int Number { get; set; }
        }

        // The library's caller writes the subclass.
        class QuestionClient : ClientServerBase<Question, Answer>
        {
            /// <summary>
            /// The socket is always closed, whether opening or sending fails or not. The result is
            /// true only if both succeed.
            /// </summary>
            public bool Ask(int port, Question question, out Answer answer)
            {
                answer = null;
                bool result = openSocket("127.0.0.1", port) && sendRead(question, out answer);
                closeSocket();
                return result;
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, read back from LocalEndpoint after Start. The
        /// task reads one request line, writes answerLine with CRLF, and returns the request line.
        /// </summary>
        static (Task<string> request, int port) answerOnce(string answerLine)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var request = Task.Run(() =>
            {
                using var client = listener.AcceptTcpClient();
                var stream = client.GetStream();
                var line = new StreamReader(stream, Encoding.ASCII).ReadLine();
                var bytes = Encoding.ASCII.GetBytes(answerLine + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
                listener.Stop();
                return line;
            });
            return (request, ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        [Fact]
        public void SendsJsonLineAndReadsTypedAnswer()
        {
            var (request, port) = answerOnce("{\"Text\":\"pong\",\"Number\":42}");

            Assert.True(new QuestionClient().Ask(port, new Question { Text = "ping" }, out var answer));
            // The Question goes out as compact JSON on a single line, with property names as
            // declared.
            Assert.Equal("{\"Text\":\"ping\"}", request.Result);
            Assert.Equal(("pong", 42), (answer.Text, answer.Number));
        }

        [Fact]
        public void AnswerThatIsNotJsonGivesFalse()
        {
            var (_, port) = answerOnce("not json");

            // An answer line that is not JSON must make the call give false rather than throw.
            Assert.False(new QuestionClient().Ask(port, new Question { Text = "ping" }, out _));
        }
    }
}
