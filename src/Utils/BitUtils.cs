namespace AIDesktopTools.Utils
{
    public static class BitUtils
    {
        // 前4个字节按大端（网络字节序）转 int
        public static int BytesToInt32(byte[] bytes)
        {
            // Needs at least 4 bytes. Example: {0,0,1,2} gives 258. A first byte of 0x80 or more
            // gives a negative result.
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }
    }
}
