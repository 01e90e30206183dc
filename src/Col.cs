/*
 * Fixed interface colours. C splits a 0xRRGGBB integer into red, green and blue bytes, so 0x41a7c9
 * gives 65, 167, 201.
 */
using System.Drawing;

static class Col
{
    static Color C(int v) { return Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255); }
    public static readonly Color BG = C(0x464961), CARD = C(0x3d4057), CARD2 = C(0x34374b);
    public static readonly Color TX = C(0xf3f4f8), MUT = C(0xc5c8da), AC = C(0x41a7c9);
    public static readonly Color BD = C(0x575b78), BTNTX = C(0x0c2530), ERR = C(0xff8a65);
}
