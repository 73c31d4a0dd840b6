namespace Lordario.Protocal.OTA
{
    /// <summary>
    /// StartFrame of the OTA command frames.
    /// </summary>
    public static class AccFeaId
    {
        public const byte MAIN_SETTING = 0xFF;
    }

    /// <summary>
    /// Version byte of the OTA frames, and the opcodes in the first payload byte.
    /// </summary>
    public static class OpCodes
    {
        public const byte OP_REQUEST = 0x01;
        public const byte OPCODE_UPGRADE_STATE_REQ = 0x01;
        public const byte OPCODE_UPGRADE_DATA_BEGIN = 0x04;
        public const byte OPCODE_ABORT = 0x07;
        public const byte OPCODE_UPGRADE_TRANSFER_COMPLETE_RES = 0x0C;
        public const byte OPCODE_UPGRADE_IN_PROGRESS_RES = 0x0E;
        public const byte OPCODE_UPGRADE_COMMIT_CFM = 0x10;
        public const byte OTA_PREPARE_MTU = 0x12;
        public const byte OPCODE_UPGRADE_BEGIN = 0x13;
        public const byte OPCODE_UPGRADE_START_DATA_REQ = 0x15;
        public const byte OPCODE_UPGRADE_IS_CSR_VALID_REQ = 0x16;
    }

    /// <summary>
    /// Vendor id of the OTA frames.
    /// </summary>
    public static class ModuleId
    {
        public const ushort OTA = 0x0A;
    }

    /// <summary>
    /// Commands of the OTA frames.
    /// </summary>
    public static class InteractionCommand
    {
        public const ushort OTA_COMMAND_PREPARE = 0x4001;
        public const ushort OTA_COMMAND_FINISH = 0x0641;
        public const ushort OTA_COMMAND_UPGRADE = 0x0642;
    }
}
