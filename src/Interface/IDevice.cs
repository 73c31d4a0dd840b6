namespace Lordario.Protocal.Interface
{
    /// <summary>
    /// A dongle or a headset: what DeviceUpgradeController can upgrade.
    /// </summary>
    public interface IDevice
    {
    }
}
