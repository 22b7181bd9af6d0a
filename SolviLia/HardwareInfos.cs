namespace SolviLia
{
    /// <summary>
    /// Selects which hardware info item to query.
    /// </summary>
    enum HardwareInfos : byte
    {
        HardwareName = 0x01,
        DeviceAddress = 0x02,
        FirmwareVersion = 0x03
    }
}
