/*
 * Modem families; undefined marks no type given, unknown an unparsed one.
 */
namespace Chimera
{
    public enum ModemType
    {
        undefined = -1,
        unknown = 0,
        airlink,
        atrack,
        bluetree,
        calamp,
        genx,
        queclink,
        teltonika
    }
}
