// Stand-in for Hardcodet.NotifyIcon.Wpf, which the package registry does not serve: the tray icon
// type MainWindow names, handed on to its served successor H.NotifyIcon.Wpf, which does the work.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>
        /// H.NotifyIcon shows an icon kept in application resources only after ForceCreate.
        /// It is created without Efficiency Mode, since the dashboard is not a hidden app.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            ForceCreate(false);
        }
    }
}
