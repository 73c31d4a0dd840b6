namespace Lordario.Protocal.Entities
{
    /// <summary>
    /// StartFrame of an SSP DataFrame.
    /// </summary>
    public enum BmSendType
    {
        ReadCommand = 0xFF
    }

    /// <summary>
    /// Version byte of an SSP DataFrame.
    /// </summary>
    public enum OpMode
    {
        OP_WRITE = 0x01
    }

    /// <summary>
    /// Vendor id of an SSP DataFrame.
    /// </summary>
    public enum CmdSetEnum
    {
        ManageSet = 0x0A
    }

    /// <summary>
    /// Commands of the ManageSet vendor.
    /// </summary>
    public enum ManageSetCommandEnum
    {
        OTATransferReq = 0x0642
    }
}
