// Stand-in for the framework host's site around the host window: it shows the views it is asked
// to launch and the dialogs it is asked to open, and counts the starts of the system items.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;

namespace DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime
{
    public class TafSite : ITafSite, ITafVCSite, ITafMisc, ITafTPDialogSite
    {
        private readonly Form _window;
        private readonly List<Control> _views = new List<Control>();

        public TafSite(Form window)
        {
            _window = window;
        }

        // The views open now.
        public IList<Control> Views { get { return _views; } }

        public int SysItemsStarted { get; private set; }

        public void LaunchTPAppControl(ref TacLaunchInfo info, out TacContainerContext context)
        {
            context = new TacContainerContext();
            Control view = (Control)TafAssembly.Load(info.AssemblyName).CreateInstance(info.ControlType);
            view.Dock = DockStyle.Fill;
            _window.Controls.Add(view);
            view.BringToFront();
            _views.Add(view);
            NetTrace.Write("[TafSite] {0} launched\n", info.ControlType);
        }

        public void CloseItemsEx()
        {
            foreach (Control view in _views)
                view.Dispose();
            _views.Clear();
            NetTrace.Write("[TafSite] items closed\n");
        }

        public void StartSysItems()
        {
            SysItemsStarted++;
            NetTrace.Write("[TafSite] system items started\n");
        }

        public void GetContainerContext(object container, out TacContainerContext context)
        {
            context = new TacContainerContext();
        }

        public void SetOptionSearchPaths(ArrayList paths)
        {
            TafAssembly.SearchPaths = paths.OfType<DirectoryInfo>().Select(dir => dir.FullName).ToArray();
        }

        public void SetNewBackgroundImage(string file)
        {
            _window.BackgroundImage = Image.FromFile(file);
        }

        // Shows the dialog in a window of its own and returns.
        public void OpenDialog(ref TacContainerContext context, Control dialog, out TacDialogStatus status)
        {
            Form window = new Form();
            window.Text = dialog.Text;
            window.ClientSize = dialog.Size;
            dialog.Dock = DockStyle.Fill;
            window.Controls.Add(dialog);
            window.Show();
            status = TacDialogStatus.Opened;
        }
    }
}
