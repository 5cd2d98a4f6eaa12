using System.Drawing;

namespace GridFall.UI
{
    // Graphics themes. Every surface is drawn from a Theme, so swapping one changes the whole
    // look. Piece colours live here too.
    public sealed class Theme
    {
        /// <summary>
        /// Display name shown to the player for this theme.
        /// </summary>
        public string Name;

        /// <summary>
        /// Drawn as a top-to-bottom blend from BgTop to BgBottom.
        /// </summary>
        public Color BgTop, BgBottom;          // vertical gradient behind everything
        public Color Panel, PanelEdge;         // cards, boxes and the well
        public Color Well, Grid;               // the play field itself and its grid lines
        public Color Text, Dim;                // body text and de-emphasised text
        public Color Accent, Accent2;          // accent colours
        /// <summary>
        /// Always eight entries in every theme; the last entry in each is the muted one, unlike the
        /// seven bright colours before it.
        /// </summary>
        public Color[] Blocks;                 // 8 piece colours

        // Opaque colour from a 0xRRGGBB value.
        private static Color C(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }

        /// <summary>
        /// Order is the cycling order, and index 0 is the default theme. The array is readonly but
        /// its Theme objects are mutable public fields, so edits to them affect every user.
        /// </summary>
        public static readonly Theme[] All = new Theme[]
        {
            // Dark violet with warm blocks: the default.
            new Theme
            {
                // Example: C(0x0B1026) gives R=11, G=16, B=38 with alpha 255.
                Name    = "Aurora",
                BgTop   = C(0x0B1026), BgBottom = C(0x1B1140),
                Panel   = C(0x141A36), PanelEdge = C(0x2C3668),
                Well    = C(0x080B1A), Grid = C(0x161D3A),
                Text    = C(0xEEF2FF), Dim = C(0x8B95C4),
                Accent  = C(0x5EEAD4), Accent2 = C(0xF472B6),
                Blocks  = new[] { C(0xFF6B6B), C(0x4ADE9A), C(0xFFC542), C(0x38BDF8),
                                  C(0xA78BFA), C(0xFB923C), C(0xF472B6), C(0x5B6488) }
            },
            // Warm near-black with amber and ember tones.
            new Theme
            {
                Name    = "Ember",
                BgTop   = C(0x1A0F0A), BgBottom = C(0x2B1208),
                Panel   = C(0x24160F), PanelEdge = C(0x5A341E),
                Well    = C(0x120A06), Grid = C(0x26170F),
                Text    = C(0xFFF4E6), Dim = C(0xB89478),
                Accent  = C(0xFFB347), Accent2 = C(0xFF5E3A),
                Blocks  = new[] { C(0xFFD166), C(0xEF476F), C(0xF78C3B), C(0xE9C46A),
                                  C(0xD62839), C(0xFF9F6B), C(0xC9A227), C(0x6B5548) }
            },
            // Cream paper and ink.
            new Theme
            {
                Name    = "Paper",
                BgTop   = C(0xE9E6DF), BgBottom = C(0xD6D1C4),
                Panel   = C(0xF7F5F0), PanelEdge = C(0xB8B1A1),
                Well    = C(0xFBFAF7), Grid = C(0xE4E0D6),
                Text    = C(0x22252B), Dim = C(0x777266),
                Accent  = C(0x0E7C86), Accent2 = C(0xC2410C),
                Blocks  = new[] { C(0xD1495B), C(0x2A9D8F), C(0xE9A23B), C(0x3A7CA5),
                                  C(0x7B5EA7), C(0xD9703C), C(0x5C946E), C(0x9A958A) }
            },
        };
    }
}
