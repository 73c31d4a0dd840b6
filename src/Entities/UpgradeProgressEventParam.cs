/*
 * Holds an upgrade's error code, progress value and product name as one event payload; all three
 * properties stay settable after either constructor.
 */
namespace Lordario.Protocal.Entities
{
    public class UpgradeProgressEventParam
    {
        public UpgradeErrorCode ErrorCode { get; set; }
        public int UpgradeProgress { get; set; }
        public string ProductName { get; set; }

        public UpgradeProgressEventParam(UpgradeErrorCode errorCode, int upgradeProgress, string productName)
        {
            ErrorCode = errorCode;
            UpgradeProgress = upgradeProgress;
            ProductName = productName;
        }

        public UpgradeProgressEventParam() { }
    }
}
