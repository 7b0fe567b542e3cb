/*
 * Contract for a logger that is started, stopped, and handed packet records.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace VrdClassLib
{
    public interface IDiagDataLogger
    {
        void Start();
        void Stop();
        void AppendLog(DiagDataParser.PACK_SENDER sender, byte packType, string packInterface, string packData);
    }
}
