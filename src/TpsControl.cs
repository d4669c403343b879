using System.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.Windows.Forms
{
    /// <summary>
    /// The TPS's base control. Its window handle is created with it, so that Invoke works on it
    /// even when it is never shown.
    /// </summary>
    public class TpsControl : UserControl
    {
        public TpsControl()
        {
            CreateHandle();
        }
    }
}
