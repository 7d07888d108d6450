/*
 * Five named event kinds, from an install click to a successful install.
 */
namespace MuLauncher
{
    public enum SDKReportType
    {
        clickNormalInstall,
        clickSendSms,
        loginPageSuccess,
        updateResourceSuccess,
        successNormalInstall
    }
}
