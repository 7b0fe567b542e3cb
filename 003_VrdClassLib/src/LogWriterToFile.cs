/*
 * Writes diagnostic packet lines to a text file, using two StringBuilders in turn. AppendLog
 * formats a line and adds it to the active builder. Once that builder passes 4096 characters and
 * no write is pending, the other builder becomes active and the full one is written
 * asynchronously, with writeReady false until the write is done. Stop waits for any pending write,
 * then writes the active builder and closes the file.
 */
using System;
using System.IO;
using System.Text;

namespace VrdClassLib
{
    public class LogWriterToFile : IDiagDataLogger
    {
        private FileStream logfile;
        private StreamWriter swriter;
        private bool fileOpened;

        private StringBuilder sb0 = new StringBuilder(1048576);
        private StringBuilder sb1 = new StringBuilder(1048576);
        /// <summary>
        /// Index of the builder that takes new lines: 0 for sb0, 1 for sb1.
        /// </summary>
        int sbNum = 0;
        private volatile bool writeReady = true;


        public void Start()
        {
            if (fileOpened)
                Stop();
            try
            {
                string outfilename = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\VRDControl\\logs";
                Directory.CreateDirectory(outfilename);
                outfilename = System.IO.Path.Combine(outfilename, DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss") + ".txt");

                // A failure leaves fileOpened false, so AppendLog drops every line until a Start
                // succeeds.
                logfile = new FileStream(outfilename, FileMode.Create);
                swriter = new StreamWriter(logfile);
                fileOpened = true;
            }
            catch { }
            return;
        }

        public void Stop()
        {
            fileOpened = false;
            StringBuilder sb;
            if(sbNum==0)
            {
                sb = sb0;
            }
            else
            {
                sb = sb1;
            }
            // Waits until a background write finishes, so the final flush cannot overlap it.
            while(!writeReady)
            {
                System.Threading.Thread.Sleep(1);
            }
            try
            {
                swriter.Write(sb.ToString());
            }
            catch { }
            // What was written is not written again after the next Start.
            sb.Clear();
            try
            {
                swriter?.Close();
            }
            catch { }
        }

        public void AppendLog(DiagDataParser.PACK_SENDER sender, byte packType, string packInterface, string packData)
        {
            if (fileOpened)
            {
                string logstr;

                if (sender == DiagDataParser.PACK_SENDER.vci)
                {
                    logstr = "VCi > ";
                }
                else
                {
                    logstr = "Veh > ";
                }

                logstr += System.DateTime.Now.ToString("HH:mm:ss.fff") + " > ";
                logstr += packInterface;
                logstr += " = ";
                logstr += packData;
                appendLog(logstr);
            }
        }

        private void appendLog(string logstr)
        {
            if (sbNum == 0)
            {
                sb0.AppendLine(logstr);
                // While a write is pending, lines keep piling into the active builder past 4096
                // characters; the swap waits for the next append after the write finishes.
                if (writeReady == true)
                {
                    if (sb0.Length > 4096)
                    {
                        writeReady = false;
                        // sbNum changes before the write starts, so lines appended meanwhile go to
                        // the other builder.
                        sbNum = 1;
                        writeLogToFile(sb0);
                    }
                }
            }
            else
            {
                sb1.AppendLine(logstr);
                if (writeReady == true)
                {
                    if (sb1.Length > 4096)
                    {
                        writeReady = false;
                        sbNum = 0;
                        writeLogToFile(sb1);
                    }
                }
            }
        }

        private async void writeLogToFile(StringBuilder sb)
        {
            try
            {
                // The rest runs on a pool thread, so a Stop that waits on the caller's thread
                // cannot block it.
                await swriter.WriteAsync(sb.ToString()).ConfigureAwait(false);
            }
            catch
            {
                // This write is over, so Stop does not wait for it.
                writeReady = true;
                Stop();
            }
            // Cleared only after the write, so the builder is empty when it next becomes active.
            sb.Clear();            
            writeReady = true;
        }
    }
}
