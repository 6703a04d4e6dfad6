namespace SPCITrans
{
    /// <summary>
    /// Type of a parameter setting, held in the top three bits of its first byte
    /// </summary>
    public enum SettingType
    {
        /// <summary>
        /// One value byte
        /// </summary>
        ByteType = 0,
        /// <summary>
        /// Two value bytes
        /// </summary>
        WordType = 1,
        /// <summary>
        /// A length, an offset and the elements
        /// </summary>
        ArrayType = 2,
        /// <summary>
        /// Not a valid type
        /// </summary>
        Invalid = 0xFF
    }

    /// <summary>
    /// Page of a parameter setting, held in the low five bits of its first byte
    /// </summary>
    public enum SettingPageNumber
    {
        /// <summary>
        /// Parameters 0 to 255
        /// </summary>
        Param0To255 = 0,
        /// <summary>
        /// Parameters 256 to 511
        /// </summary>
        Param256To511 = 1,
        /// <summary>
        /// Parameters 512 to 767
        /// </summary>
        Page512To767 = 2,
        /// <summary>
        /// Parameters 768 to 1023
        /// </summary>
        Page768To1023 = 3,
        /// <summary>
        /// Not a valid page
        /// </summary>
        Invalid = 0xFF
    }
}
