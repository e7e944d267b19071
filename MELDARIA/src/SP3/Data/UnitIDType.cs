/*
 * Numbers unit IDs 1 to 4, so zero, the enum's default value, names no member.
 */
using System.Windows;

namespace MELDARIA.SP3.Data
{
    public enum UnitIDType
    {
        ID1 = 1,
        ID2,
        ID3,
        ID4,
    }
}
