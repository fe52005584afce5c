// Stand-in for the Polish terminal plug-in (local.lethalcompany.polskiterminal), presented by the
// example for `polish`: BepInEx lists it among the loaded plug-ins with its file in this folder,
// and beside that file lies Resources/Zalka.pl/Strings.tsv, a short table of our own (English, a
// tab, Polish) for the shop's strings that the sample shows. The mod's own table is not to be had.
using BepInEx;

namespace PolskiTerminal
{
    [BepInPlugin("local.lethalcompany.polskiterminal", "Polski terminal", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}
