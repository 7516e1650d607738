/*
 * Shows the Windows Forms folder, open-file (.mt only) and save-file dialogs from whatever thread
 * calls them. Each dialog runs on a new STA thread that the caller blocks on until it closes. The
 * path is written only when the user confirms with OK; otherwise it is left unchanged.
 */
using System.Threading;
using System.Windows.Forms;

namespace GarreVik
{
    /// <summary>
    /// 系统路径选择对话框（文件夹、打开文件、保存文件）
    /// </summary>
    class GetPath_win32
    {
        /// <summary>
        /// 选择文件夹，确定时返回true并给出路径
        /// </summary>
        public static bool OpenFolderDialog(ref string path)
        {
            return ShowDialog(new FolderBrowserDialog(), ref path);
        }

        /// <summary>
        /// 选择要打开的动作文件(.mt)，确定时返回true并给出路径
        /// </summary>
        public static bool OpenFileDialog(ref string path)
        {
            return ShowDialog(new OpenFileDialog { Filter = "Motion file (*.mt)|*.mt" }, ref path);
        }

        /// <summary>
        /// 选择保存路径，确定时返回true并给出路径
        /// </summary>
        public static bool SaveFileDialog(ref string path)
        {
            return ShowDialog(new SaveFileDialog(), ref path);
        }

        //对话框在STA线程中显示
        private static bool ShowDialog(CommonDialog dialog, ref string path)
        {
            DialogResult result = DialogResult.Cancel;
            // The common dialogs need a single-threaded apartment, so the apartment state must be
            // set before Start; Join then blocks the caller until the dialog closes.
            Thread thread = new Thread(() => result = dialog.ShowDialog());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (result != DialogResult.OK)
            {
                return false;
            }
            // A folder browser reports SelectedPath; the open and save dialogs both derive from
            // FileDialog and report FileName.
            FolderBrowserDialog folder = dialog as FolderBrowserDialog;
            path = folder != null ? folder.SelectedPath : ((FileDialog)dialog).FileName;
            return true;
        }
    }
}
