/*
 * Holds two byte rings of equal size, one for each direction of diagnostic traffic, each with a
 * write position that wraps at BufLen.
 */
namespace VrdClassLib
{
    public abstract class DiagDataBuffers
    {
        public readonly int BufLen;

        public byte[] DataFromVehBuffer;
        public int DataFromVehPointer;

        public byte[] DataFromVciBuffer;
        public int DataFromVciPointer;

        public DiagDataBuffers(int BufLen)
        {
            this.BufLen = BufLen;
            DataFromVehBuffer = new byte[BufLen];
            DataFromVciBuffer = new byte[BufLen];
        }
    }
}
