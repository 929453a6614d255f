/*
 * Holds one constant, the number the code uses for the Deployment tab.
 */
namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public static class PluginTab
    {
        public const int Deployment = 138;
    }
}
