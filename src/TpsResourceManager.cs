using System.Resources;

namespace DRAVEVIO.Robotics.Tps.Resources
{
    /// <summary>
    /// The TPS's strings, TpsResources.resx embedded in Tps.dll.
    /// </summary>
    public class TpsResourceManager
    {
        private static readonly ResourceManager _strings =
            new ResourceManager("DRAVEVIO.Robotics.Tps.TpsResources", typeof(TpsResourceManager).Assembly);

        public string GetString(string name)
        {
            return _strings.GetString(name);
        }
    }
}
