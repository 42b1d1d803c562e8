namespace IDTechSDK
{
    internal partial class ReaderStandIn
    {
        byte[] ProcessKeyCommand(byte cmd, byte sub, byte[] data) { return null; }
        byte[] ProcessRaw(byte[] frame) { return new byte[] { 0x7F }; }
    }
}
