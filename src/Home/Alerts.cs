using Jalvavel.Ozobase;

namespace Home
{
    /// <summary>
    /// Shows the title-wide "homeAlert" setting, when one is set, in a popup on the Home scene.
    /// </summary>
    public class Alerts
    {
        public static readonly Alerts Instance = new Alerts();

        public void CheckHomeAlert()
        {
            if (OzobaseManager.Inst == null)
            {
                return;
            }
            OzobaseManager.Inst.Misc.GetTitleSetting("homeAlert", alert =>
            {
                if (!string.IsNullOrEmpty(alert))
                {
                    PopupMgr.ShowPopup("Alert", alert, PopupMgr.Style.help);
                }
            });
        }
    }
}
