namespace DRAVEVIO.Robotics.Tps.Controls
{
    /// <summary>
    /// Carries the user to log on in the Data of a "UAS"/"Logon" message.
    /// </summary>
    public class LogonInfo
    {
        public string User { get; set; }
    }
}
