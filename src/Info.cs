/*
 * The plug-in's identity, as ShopPlugin's [BepInPlugin] gives it; files alias it as PluginInfo.
 */
namespace ZabkowySklep
{
    internal static class Info
    {
        internal const string Guid = "storekeeper.zabkowysklep";
        internal const string Name = "Bummer Mart";
        internal const string Version = "0.25.3";
    }
}
