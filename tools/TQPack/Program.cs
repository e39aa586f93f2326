// TQPack: writes tq.bin, the game's asset archive, from the plain text sources in data/.
// Usage: TQPack <data folder> <tq.bin>. It writes the layouts that the game's readers in src/ read (TQData, TQBmp, TQFont, TQTexts, SpriteBanks, TQTileProperties, TQMapSegment, TQAudio, TQHelpPages).
using System.IO.Compression;
using System.Text;

namespace TQPack;

// A palette-index image
class Bmp
{
    /// <summary>
    /// P holds one palette index per pixel, row by row, so pixel (x, y) sits at y*W+x.
    /// </summary>
    public readonly int W, H;
    public readonly byte[] P;
    public Bmp(int w, int h) { W = w; H = h; P = new byte[w * h]; }
    /// <summary>
    /// Set ignores points outside the image, so every drawing call here is clipped at the edges;
    /// Get reads 0 outside.
    /// </summary>
    public void Set(int x, int y, int c) { if (x >= 0 && y >= 0 && x < W && y < H) P[y * W + x] = (byte)c; }
    public byte Get(int x, int y) => x >= 0 && y >= 0 && x < W && y < H ? P[y * W + x] : (byte)0;
    /// <summary>
    /// Clipping comes from Set, so a rectangle partly off the image draws only its visible part.
    /// </summary>
    public void Rect(int x, int y, int w, int h, int c) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) Set(x + i, y + j, c); }
}

/// <summary>
/// Each builder returns one archive entry as bytes, and images are gathered in a shared list.
/// WriteArchive writes everything once all the entries exist.
/// </summary>
static class Program
{
    static string _Dir;
    /// <summary>
    /// Each key is cut to 7 chars in the archive index; every key used here already fits in 7.
    /// </summary>
    static readonly Dictionary<string, byte[]> _Entries = new();
    /// <summary>
    /// Font fills this and DrawText reads it, so Font must run before Pictures.
    /// </summary>
    static readonly Dictionary<char, Bmp> _Glyphs = new();

    /// <summary>
    /// A property's number is its position here and goes into the low bits of its tile byte; Damage
    /// is 3, which Tiles checks for.
    /// </summary>
    static readonly string[] TILE_PROPERTIES = { "None", "Water", "Switch", "Damage", "Updraft", "Elevator", "Platform", "Perch", "Watform",
        "TielsOnly", "NoTiels", "Destructible", "Resonant", "Grate", "SolidToEverything", "Solid" };
    /// <summary>
    /// The position of the wave name is stored as its number. Sounds treats 0 to 3 on their own and
    /// draws every other wave as a triangle.
    /// </summary>
    static readonly string[] WAVES = { "noise", "sine", "square", "saw", "triangle", "key", "circle", "bug" };

    static int Main(string[] args)
    {
        _Dir = args[0];
        var bitmaps = new List<(string Name, Bmp Image)>();

        // The order matters: Map needs the tile names from Tiles, Music needs the song names from
        // Map, and Bitmaps must come last so it sees the images added by Font, Sprites, Tiles and
        // Pictures.
        _Entries["palcol"] = Palette(false);
        _Entries["palmono"] = Palette(true);
        // Greys 1-7 become max(1, (i+1)/2), so 5 becomes 3. A ramp colour becomes its ramp's first
        // and lightest shade, so 22 becomes 20.
        _Entries["ghost"] = Filter(i => i < 8 ? Math.Max(1, (i + 1) / 2) : i & ~3);
        // Greys are mirrored (1 and 7 swap), and shades reverse within their ramp, so 20 becomes
        // 23 and 21 becomes 22.
        _Entries["nuke"] = Filter(i => i < 8 ? 8 - i : (i & ~3) + 3 - (i & 3));
        _Entries["bmphead"] = BmpHeader();
        _Entries["font"] = Font(bitmaps);
        _Entries["sprites"] = Sprites(bitmaps);
        _Entries["tiles"] = Tiles(bitmaps, out var tileNames);
        _Entries["map"] = Map(tileNames, out var songNames);
        _Entries["text"] = Texts();
        _Entries["music"] = Music(songNames);
        _Entries["sound"] = Sounds();
        _Entries["help"] = Help();
        Pictures(bitmaps);
        _Entries["bitmaps"] = Bitmaps(bitmaps);

        WriteArchive(args[1]);
        return 0;
    }

    // ---- reading sources

    static IEnumerable<string> RawLines(string file) =>
        File.ReadLines(Path.Combine(_Dir, file)).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"));

    /// <summary>
    /// A null separator splits on any whitespace, and empty pieces are dropped.
    /// </summary>
    static IEnumerable<string[]> Lines(string file) =>
        RawLines(file).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Only the two-char sequence backslash n turns into a newline.
    /// </summary>
    static string Unescape(string s) => s.Replace("\\n", "\n");

    static byte[] Ascii(string s, int length, bool keepEnd = false)
    {
        // For example, "ABCDEFGHIJ" cut to 7 gives "ABCDEFG", or "DEFGHIJ" with keepEnd. Shorter
        // strings are padded with spaces.
        if (s.Length > length) s = keepEnd ? s[^length..] : s[..length];
        return Encoding.ASCII.GetBytes(s.PadRight(length));
    }

    static byte[] Build(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the stream readable after the writer is disposed, and disposing the
        // writer flushes it before ToArray.
        using (var w = new BinaryWriter(ms, Encoding.ASCII, true)) write(w);
        return ms.ToArray();
    }

    // ---- archive: rows of 7-char name + int32 offset, then one zlib stream per entry

    static void WriteArchive(string path)
    {
        var names = _Entries.Keys.ToList();
        // Every entry is compressed first, so that each blob's length is known when the offsets
        // are written.
        var blobs = names.Select(n =>
        {
            var ms = new MemoryStream();
            // The zlib stream must be disposed before ToArray so that its final block reaches the
            // buffer.
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(_Entries[n]);
            return ms.ToArray();
        }).ToList();
        using var fs = new FileStream(path, FileMode.Create);
        using var w = new BinaryWriter(fs);
        // Each index row is 7 + 4 = 11 bytes, so the first blob starts right after the index: 154
        // bytes in for 14 entries. Offsets count from the start of the file.
        int offset = names.Count * 11;
        for (int i = 0; i < names.Count; i++)
        {
            w.Write(Ascii(names[i], 7));
            w.Write(offset);
            offset += blobs[i].Length;
        }
        foreach (var blob in blobs) w.Write(blob);
    }

    // ---- palettes: 0 transparent, 1-7 greys light to dark, then ramps of 4 shades light to dark

    static byte[] Palette(bool mono)
    {
        // The first field of each line is a hex RGB colour. Indices 8 to 127 use ramps 0 to 29, so
        // palette.txt needs at least 30 lines.
        var ramps = Lines("palette.txt").Select(l => Convert.ToInt32(l[0], 16)).ToArray();
        double[] shade = { 1.0, 0.84, 0.66, 0.44 };
        // Each colour takes 4 bytes. Entry 0 stays all zero, alpha included.
        var data = new byte[128 * 4];
        for (int i = 1; i < 128; i++)
        {
            int r, g, b;
            if (i < 8)
                r = g = b = 255 * (7 - i) / 6;
            else
            {
                // For example, i = 13 picks ramp (13-8)/4 = 1 at shade (13-8)%4 = 1, so 0.84 of
                // its colour.
                int c = ramps[(i - 8) / 4];
                double f = shade[(i - 8) % 4];
                r = (int)((c >> 16 & 255) * f); g = (int)((c >> 8 & 255) * f); b = (int)((c & 255) * f);
            }
            // The mono palette uses the weights 30, 59 and 11 percent for red, green and blue.
            if (mono) r = g = b = (r * 30 + g * 59 + b * 11) / 100;
            // Bytes are stored blue, green, red, alpha.
            data[i * 4] = (byte)b; data[i * 4 + 1] = (byte)g; data[i * 4 + 2] = (byte)r; data[i * 4 + 3] = 255;
        }
        return data;
    }

    static byte[] Filter(Func<int, int> map) => Enumerable.Range(0, 128).Select(i => (byte)(i == 0 ? 0 : map(i))).ToArray();

    // 14-byte file header and 40-byte info header of a 32-bit uncompressed BMP of 320x180
    static byte[] BmpHeader() => Build(w =>
    {
        // The file size is 54 header bytes plus 320*180*4 = 230400 pixel bytes, and the pixels
        // begin at offset 54.
        w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + 320 * 180 * 4); w.Write(0); w.Write(54);
        w.Write(40); w.Write(320); w.Write(180); w.Write((short)1); w.Write((short)32);
        // 2835 pixels per metre is about 72 dpi in both directions.
        w.Write(0); w.Write(320 * 180 * 4); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
    });

    // ---- font: glyphs of chars 33..126 from font.txt, then the fallback and 8 special glyphs as boxes

    const int GLYPH_HEIGHT = 9;
    // the metrics' three bands (TQFont's top, middle, bottom): the ascenders, the body down to the baseline, the descenders
    static readonly int[] BAND_ROWS = { 0, 2, 7, GLYPH_HEIGHT };

    static byte[] Font(List<(string, Bmp)> bitmaps)
    {
        // A "chars" line is followed by 9 rows. Each row holds one space-separated cell per char,
        // and a '#' sets that pixel. A char listed again adds its pixels to the same glyph.
        var lines = File.ReadAllLines(Path.Combine(_Dir, "font.txt"));
        for (int l = 0; l < lines.Length; l++)
        {
            if (!lines[l].StartsWith("chars ")) continue;
            string chars = lines[l][6..].Trim();
            for (int row = 0; row < GLYPH_HEIGHT; row++)
            {
                var cells = lines[l + 1 + row].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (int c = 0; c < chars.Length; c++)
                {
                    if (!_Glyphs.ContainsKey(chars[c])) _Glyphs[chars[c]] = new Bmp(8, GLYPH_HEIGHT);
                    for (int x = 0; x < cells[c].Length; x++)
                        if (cells[c][x] == '#') _Glyphs[chars[c]].Set(x, row, 1);
                }
            }
        }
        var box = new Bmp(8, GLYPH_HEIGHT);
        box.Rect(0, 0, 5, 7, 1);
        box.Rect(1, 1, 3, 5, 0);
        // Every char from 33 to 126 must have a glyph, or the lookup throws. The 94 glyphs plus 9
        // boxes make 103 slots, 824 pixels wide.
        var order = Enumerable.Range(33, 94).Select(c => _Glyphs[(char)c]).Concat(Enumerable.Repeat(box, 9)).ToList();
        var image = new Bmp(order.Count * 8, GLYPH_HEIGHT);
        var metrics = new MemoryStream();
        for (int n = 0; n < order.Count; n++)
        {
            for (int band = 0; band < 3; band++)
            {
                // For each band, the leftmost inked column and the inked width are recorded. An
                // empty band writes 0, 0. Pixels in columns 1 to 4 give 1, 4.
                int left = 8, right = -1;
                for (int y = BAND_ROWS[band]; y < BAND_ROWS[band + 1]; y++)
                    for (int x = 0; x < 8; x++)
                        if (order[n].Get(x, y) != 0) { left = Math.Min(left, x); right = Math.Max(right, x); }
                metrics.WriteByte((byte)(right < 0 ? 0 : left));
                metrics.WriteByte((byte)(right < 0 ? 0 : right - left + 1));
            }
            for (int y = 0; y < GLYPH_HEIGHT; y++)
                for (int x = 0; x < 8; x++)
                    image.Set(n * 8 + x, y, order[n].Get(x, y));
        }
        bitmaps.Add(("font", image));
        return metrics.ToArray();
    }

    // text in the font, as the game spaces it roughly; returns the width
    static int DrawText(Bmp dst, int x, int y, int colour, string text, bool measure = false)
    {
        // Each known glyph is trimmed to its inked columns and followed by a one-pixel gap. A char
        // with no glyph, space included, advances 4 and draws nothing.
        int pen = x;
        foreach (char ch in text)
        {
            if (!_Glyphs.TryGetValue(ch, out var glyph)) { pen += 4; continue; }
            int left = 8, right = 0;
            for (int gy = 0; gy < GLYPH_HEIGHT; gy++)
                for (int gx = 0; gx < 8; gx++)
                    if (glyph.Get(gx, gy) != 0) { left = Math.Min(left, gx); right = Math.Max(right, gx); }
            // With measure set, nothing is drawn and only the width is returned.
            if (!measure)
                for (int gy = 0; gy < GLYPH_HEIGHT; gy++)
                    for (int gx = left; gx <= right; gx++)
                        if (glyph.Get(gx, gy) != 0) dst.Set(pen + gx - left, y + gy, colour);
            pen += right - left + 2;
        }
        // The width includes the trailing gap: glyphs 5 and 1 pixels wide give 6 + 2 = 8.
        return pen - x;
    }

    // ---- sprite banks: each a box of its own size and colour, its 16 frames on the same box of the "sprites" sheet

    static byte[] Sprites(List<(string, Bmp)> bitmaps)
    {
        // Boxes pack left to right with a one-pixel gap. When one no longer fits the width, it
        // starts a new row below the tallest box so far.
        var sheet = new Bmp(256, 256);
        int penX = 0, penY = 0, rowHeight = 0;
        var names = new HashSet<string>();
        var data = Build(w =>
        {
            foreach (var l in Lines("sprites.txt"))
            {
                int width = int.Parse(l[1]), height = int.Parse(l[2]), colour = int.Parse(l[3]);
                // The defaults derive from the box size. Width 9 and height 12 give hx 4, hy 11,
                // cl -4, ct -11, ax 4, ay -6, foot 3, behind 5, ahead 5, head 12.
                int hx = (width - 1) / 2;
                var v = new Dictionary<string, int>
                {
                    ["hx"] = hx, ["hy"] = height - 1, ["cl"] = -hx, ["ct"] = 1 - height, ["cw"] = width, ["ch"] = height,
                    ["ax"] = width - 1 - hx, ["ay"] = -height / 2, ["foot"] = Math.Max(1, hx - 1), ["behind"] = hx + 1,
                    ["ahead"] = width - hx, ["head"] = height
                };
                // Extra name=value fields override these defaults; a name that isn't among them is
                // stored but never written.
                foreach (var kv in l.Skip(4).Select(s => s.Split('='))) v[kv[0]] = int.Parse(kv[1]);

                string name = l[0].ToUpperInvariant();
                // Names are upper-cased and keep their last 20 chars, and the duplicate check runs
                // on that cut name.
                if (name.Length > 20) name = name[^20..];
                if (!names.Add(name)) throw new Exception("sprite bank twice: " + name);

                if (penX + width > sheet.W) { penX = 0; penY += rowHeight + 1; rowHeight = 0; }
                // A grey box gets the darkest grey as its shadow, and a ramp colour gets its
                // ramp's darkest shade: 20 gives 23.
                int shadow = colour < 8 ? 7 : colour | 3;
                sheet.Rect(penX, penY, width, height, shadow);
                sheet.Rect(penX + 1, penY + 1, width - 2, height - 2, colour);
                sheet.Rect(penX + width - 1 - Math.Max(1, width / 4), penY + Math.Min(2, height - 1), Math.Max(1, width / 6), Math.Max(1, height / 6), shadow);

                w.Write(Ascii(name, 20));
                // Each bank record is 20 name bytes, 14 bytes of metrics and 16 frames of 4 bytes,
                // 98 bytes in all.
                w.Write((byte)width); w.Write((byte)height); w.Write((sbyte)v["hx"]); w.Write((sbyte)v["hy"]);
                w.Write((sbyte)v["cl"]); w.Write((sbyte)v["ct"]); w.Write((byte)v["cw"]); w.Write((byte)v["ch"]);
                w.Write((sbyte)v["ax"]); w.Write((sbyte)v["ay"]);
                w.Write((byte)v["foot"]); w.Write((byte)v["behind"]); w.Write((byte)v["ahead"]); w.Write((byte)v["head"]);
                for (int f = 0; f < 16; f++) { w.Write((short)penX); w.Write((short)penY); }

                penX += width + 1;
                rowHeight = Math.Max(rowHeight, height);
            }
        });
        bitmaps.Add(("sprites", sheet));
        return data;
    }

    // ---- tiles: one byte per tile index (bits 0-4 property, 5-7 animation), then the damage of each Damage tile;
    //      the "tileset" picture and its foreground layer "tilemsk", 16 tiles a row

    static byte[] Tiles(List<(string, Bmp)> bitmaps, out Dictionary<string, int> tileNames)
    {
        // This covers tile indices 0 to 4095. The animation bits stay 0 here.
        var props = new byte[4096];
        // Sorted by index, so the damage bytes follow the property bytes in tile order, one per
        // Damage tile.
        var damage = new SortedDictionary<int, byte>();
        // 16 tiles across and 4 down, so only indices 0 to 63 are drawn; others fall outside and
        // are clipped.
        var set = new Bmp(256, 64);
        var mask = new Bmp(256, 64);
        tileNames = new Dictionary<string, int>();
        // Tile 0's colour fills the background of every later tile that isn't foreground, so tile
        // 0 should be listed before those tiles.
        int sky = 0;
        foreach (var l in Lines("tiles.txt"))
        {
            // index name property damage colour style [fg]
            int index = int.Parse(l[0]);
            tileNames[l[1]] = index;
            int property = Array.IndexOf(TILE_PROPERTIES, l[2]);
            if (property < 0) throw new Exception("tile property " + l[2]);
            props[index] = (byte)property;
            if (property == 3) damage[index] = byte.Parse(l[3]);
            int colour = int.Parse(l[4]);
            if (index == 0) sky = colour;
            bool foreground = l.Length > 6 && l[6] == "fg";
            // For example, index 37 sits at (80, 32).
            int tx = index % 16 * 16, ty = index / 16 * 16;
            if (!foreground) set.Rect(tx, ty, 16, 16, sky);
            // Foreground tiles go on the mask, which starts transparent, while the rest are drawn
            // over the sky colour.
            var dst = foreground ? mask : set;
            int dark = colour < 8 ? 7 : colour | 3;
            switch (l[5])
            {
                case "full": dst.Rect(tx, ty, 16, 16, colour); dst.Rect(tx, ty + 15, 16, 1, dark); dst.Rect(tx + 15, ty, 1, 16, dark); break;
                case "top": dst.Rect(tx, ty, 16, 4, colour); dst.Rect(tx, ty + 4, 16, 1, dark); break;
                case "spikes": for (int i = 0; i < 8; i++) { dst.Rect(tx + i, ty + 15 - i * 2, 16 - i * 2, 2, colour); } break;
                case "stripes": for (int i = 0; i < 16; i += 4) dst.Rect(tx + i, ty, 1, 16, colour); break;
                case "cross": dst.Rect(tx, ty, 16, 16, colour); for (int i = 0; i < 16; i++) { dst.Set(tx + i, ty + i, dark); dst.Set(tx + 15 - i, ty + i, dark); } break;
                case "box": dst.Rect(tx + 3, ty + 3, 10, 10, colour); dst.Rect(tx + 6, ty + 6, 4, 4, dark); break;
                case "bar": dst.Rect(tx + 2, ty + 10, 12, 3, colour); dst.Rect(tx + 7, ty + 13, 2, 3, dark); break;
                case "empty": break;
                default: throw new Exception("tile style " + l[5]);
            }
        }
        bitmaps.Add(("tileset", set));
        bitmaps.Add(("tilemsk", mask));
        // 4096 property bytes, then one damage byte for each Damage tile.
        return props.Concat(damage.Values).ToArray();
    }

    // ---- map: the grid of map.txt cut into 16x16 segments

    static byte[] Map(Dictionary<string, int> tileNames, out HashSet<string> songs)
    {
        // Maps each legend char to its tile, object and switch; -1 means none.
        var legend = new Dictionary<char, (int Tile, int Object, int Switch)>();
        var grid = new List<string>();
        var music = new Dictionary<(int, int), string>();
        string defaultMusic = "";
        int width = 0, height = 0, originX = 0, originY = 0;
        string section = "";
        foreach (var raw in File.ReadLines(Path.Combine(_Dir, "map.txt")))
        {
            var l = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (raw.StartsWith("[")) { section = raw.Trim(); continue; }
            // Empty lines are kept only in the grid, where they count as rows and hold later rows
            // in place.
            if (section != "[grid]" && l.Length == 0) continue;
            switch (section)
            {
                case "[size]": width = int.Parse(l[0]); height = int.Parse(l[1]); originX = int.Parse(l[2]); originY = int.Parse(l[3]); break;
                case "[legend]":
                    // A tile name missing from tiles.txt makes the lookup throw.
                    legend[l[0][0]] = (tileNames[l[1]], l.Length > 2 && l[2] != "-" ? int.Parse(l[2]) : -1, l.Length > 3 ? int.Parse(l[3]) : -1);
                    break;
                case "[music]":
                    if (l[0] == "default") defaultMusic = l[1];
                    else music[(int.Parse(l[0]), int.Parse(l[1]))] = l[2];
                    break;
                case "[grid]": grid.Add(raw.TrimEnd()); break;
            }
        }
        songs = new HashSet<string>(music.Values.Append(defaultMusic));
        // Past the end of a short line or of the grid, a cell reads as a space.
        char Cell(int x, int y) => y < grid.Count && x < grid[y].Length ? grid[y][x] : ' ';

        int startId = -1, startX = 0, startY = 0;
        var segments = new MemoryStream();
        var sw = new BinaryWriter(segments);
        // For example, 40 rows at most 70 chars wide give 3 rows of 5 segments.
        int segRows = (grid.Count + 15) / 16, segCols = (grid.Max(g => g.Length) + 15) / 16;
        for (int sy = 0; sy < segRows; sy++)
            for (int sx = 0; sx < segCols; sx++)
            {
                bool present = false;
                for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) present |= Cell(sx * 16 + x, sy * 16 + y) != ' ';
                // A segment of spaces only is left out of the output.
                if (!present) continue;
                int segX = originX + sx, segY = originY + sy;
                // For example, segX 3 and segY 5 give 0x100305.
                int id = 0x100000 | segX << 8 | segY;
                var tiles = new int[16, 16];
                var objects = new List<ushort>();
                var switches = new List<ushort>();
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        char c = Cell(sx * 16 + x, sy * 16 + y);
                        // The start is stored as a '.' cell, so the legend must define '.'. With
                        // several '@', the last one scanned is kept.
                        if (c == '@') { startId = id; startX = x; startY = y; c = '.'; }
                        if (!legend.TryGetValue(c, out var cell)) throw new Exception($"map char '{c}' at segment {segX},{segY}");
                        tiles[x, y] = cell.Tile;
                        // Packed as value<<8 | x<<4 | y, so object 5 at (3, 10) becomes 0x053A.
                        if (cell.Object >= 0) objects.Add((ushort)(cell.Object << 8 | x << 4 | y));
                        if (cell.Switch >= 0) switches.Add((ushort)(cell.Switch << 8 | x << 4 | y));
                    }
                var rows = new List<int>();
                // Rows lists the distinct tileset rows (index/16) the segment uses, in first-seen
                // order; at most 16 fit.
                foreach (int t in tiles) if (!rows.Contains(t / 16)) rows.Add(t / 16);
                if (rows.Count > 16 || objects.Count > 16 || switches.Count > 16) throw new Exception($"segment {segX},{segY} too full");
                sw.Write(id);
                sw.Write((ushort)segX); sw.Write((ushort)segY);
                for (int i = 0; i < 16; i++) sw.Write((byte)(i < rows.Count ? rows[i] : 0));
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                        sw.Write((byte)(rows.IndexOf(tiles[x, y] / 16) << 4 | tiles[x, y] % 16));
                // Unused slots hold 0xFFFF.
                for (int i = 0; i < 16; i++) sw.Write(i < objects.Count ? objects[i] : (ushort)0xFFFF);
                for (int i = 0; i < 16; i++) sw.Write(i < switches.Count ? switches[i] : (ushort)0xFFFF);
                // Each segment record is 4+2+2+16+256+32+32+7 = 351 bytes.
                sw.Write(Ascii(music.TryGetValue((segX, segY), out var m) ? m : defaultMusic, 7));
            }
        if (startId < 0) throw new Exception("map has no start '@'");
        return Build(w =>
        {
            // This 10-byte header precedes the segments.
            w.Write(startId); w.Write((byte)startX); w.Write((byte)startY);
            w.Write((ushort)width); w.Write((ushort)height);
            w.Write(segments.ToArray());
        });
    }

    // ---- texts: rows of 16-char key (its last 16 chars), int32 offset, uint16 length; then the texts

    static byte[] Texts()
    {
        // The key is everything before the first '=', trimmed and upper-cased. A line with no '='
        // throws.
        var texts = RawLines("texts.txt").Select(l => (Key: l[..l.IndexOf('=')].Trim().ToUpperInvariant(), Text: Unescape(l[(l.IndexOf('=') + 1)..].Trim()))).ToList();
        var keys = new HashSet<string>();
        return Build(w =>
        {
            // Each row is 16+4+2 = 22 bytes, and offsets count from the start of the entry.
            // Lengths are in chars, which equal bytes for ASCII.
            int offset = texts.Count * 22;
            foreach (var (key, text) in texts)
            {
                // The check uses the last 16 chars, which is the form that gets stored.
                if (!keys.Add(key.Length > 16 ? key[^16..] : key)) throw new Exception("text key twice: " + key);
                w.Write(Ascii(key, 16, true)); w.Write(offset); w.Write((ushort)text.Length);
                offset += text.Length;
            }
            foreach (var (_, text) in texts) w.Write(Encoding.ASCII.GetBytes(text));
        });
    }

    // ---- music: rows of 7-char name, int32 offset, int32 byte length, int32 loop start, int32 loop end; notes of 8 bytes.
    //      A song line: name wave samples-per-step notes (MIDI keys, '-' rests); lines of one name play together.

    static byte[] Music(HashSet<string> needed)
    {
        var songs = new Dictionary<string, List<(int Start, int Key, int Duration, int Wave)>>();
        foreach (var l in Lines("music.txt"))
        {
            // Lines with the same name add their notes to one list.
            if (!songs.ContainsKey(l[0])) songs[l[0]] = new();
            int wave = Array.IndexOf(WAVES, l[1]), step = int.Parse(l[2]);
            for (int i = 3; i < l.Length; i++)
                if (l[i] != "-") songs[l[0]].Add(((i - 3) * step, int.Parse(l[i]), step, wave));
        }
        // Every song the map names must exist; songs the map doesn't name are written as well.
        foreach (var name in needed) if (!songs.ContainsKey(name)) throw new Exception("no song " + name);
        return Build(w =>
        {
            int offset = songs.Count * 23;
            foreach (var (name, notes) in songs)
            {
                w.Write(Ascii(name, 7)); w.Write(offset); w.Write(notes.Count * 8);
                // The loop starts at 0 and ends where the last note ends.
                w.Write(0); w.Write(notes.Max(n => n.Start + n.Duration));
                offset += notes.Count * 8;
            }
            foreach (var notes in songs.Values)
                foreach (var n in notes) { w.Write(n.Start); w.Write((byte)n.Key); w.Write((ushort)n.Duration); w.Write((byte)n.Wave); }
        });
    }

    // ---- sounds: rows of 7-char name, int32 offset, int32 length; signed 8-bit samples at 8000 Hz.
    //      A sound line: name wave start-Hz end-Hz milliseconds

    static byte[] Sounds()
    {
        var sounds = Lines("sounds.txt").ToList();
        // A fixed seed makes noise come out the same on every run.
        var random = new Random(7);
        var samples = sounds.Select(l =>
        {
            // 8 samples per millisecond, so 250 ms gives 2000 samples.
            int wave = Array.IndexOf(WAVES, l[1]), count = int.Parse(l[4]) * 8;
            double f0 = double.Parse(l[2]), f1 = double.Parse(l[3]), phase = 0;
            var data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // Frequency slides linearly from f0 to f1. Phase counts cycles, so 440 Hz adds
                // 0.055 per sample.
                phase += (f0 + (f1 - f0) * i / count) / 8000;
                double p = phase % 1, s = wave switch
                {
                    0 => random.NextDouble() * 2 - 1,
                    1 => Math.Sin(p * 2 * Math.PI),
                    2 => p < 0.5 ? 1 : -1,
                    3 => p * 2 - 1,
                    _ => 1 - Math.Abs(p * 4 - 2)
                };
                // Peak 90 fades linearly to 0 at the end; halfway, a sine peak gives 45.
                data[i] = (byte)(sbyte)Math.Round(s * 90 * (1 - (double)i / count));
            }
            return data;
        }).ToList();
        return Build(w =>
        {
            // Each row is 7+4+4 = 15 bytes.
            int offset = sounds.Count * 15;
            for (int i = 0; i < sounds.Count; i++)
            {
                w.Write(Ascii(sounds[i][0], 7)); w.Write(offset); w.Write(samples[i].Length);
                offset += samples[i].Length;
            }
            foreach (var s in samples) w.Write(s);
        });
    }

    // ---- help: the menu, then pages of images and texts
    //      menu page name... | page [noback] [noforward] | image x y srcX srcY w h bestiary | text x y align colour shadow bestiary words

    static byte[] Help()
    {
        var menu = new List<(int Page, string Name)>();
        var pages = new List<(int Flags, List<byte[]> Images, List<byte[]> Texts)>();
        foreach (var raw in RawLines("help.txt"))
        {
            // The limit on pieces keeps the rest of the line as the last piece, so text words and
            // menu names keep their spaces.
            var l = raw.Split(' ', raw.StartsWith("text") ? 8 : raw.StartsWith("menu") ? 3 : 99, StringSplitOptions.RemoveEmptyEntries);
            int N(int i) => int.Parse(l[i]);
            switch (l[0])
            {
                case "menu": menu.Add((N(1), l[2])); break;
                // noback sets 0x80 and noforward 0x40. An image or text line before any page
                // throws.
                case "page": pages.Add(((l.Contains("noback") ? 0x80 : 0) | (l.Contains("noforward") ? 0x40 : 0), new(), new())); break;
                case "image":
                    pages[^1].Images.Add(Build(w =>
                    {
                        // The position packs as y*320+x, so (10, 20) gives 6410.
                        w.Write((ushort)(N(2) * 320 + N(1))); w.Write((ushort)N(3)); w.Write((ushort)N(4));
                        w.Write((byte)N(5)); w.Write((byte)N(6)); w.Write((sbyte)N(7));
                    }));
                    break;
                case "text":
                    string text = Unescape(l[7]);
                    pages[^1].Texts.Add(Build(w =>
                    {
                        // Alignment+1 takes the top two bits and the length the low 14: align 0
                        // with 5 chars gives 16389.
                        w.Write((ushort)(N(2) * 320 + N(1))); w.Write((ushort)((N(3) + 1) << 14 | text.Length));
                        w.Write((byte)N(4)); w.Write((byte)N(5)); w.Write((sbyte)N(6)); w.Write(Encoding.ASCII.GetBytes(text));
                    }));
                    break;
            }
        }
        return Build(w =>
        {
            w.Write((byte)menu.Count);
            foreach (var (page, name) in menu) { w.Write((ushort)page); w.Write(Ascii(name, 16)); }
            foreach (var (flags, images, texts) in pages)
            {
                // Flags share the byte with the image count, which therefore has to stay below
                // 0x40.
                w.Write((byte)(flags | images.Count)); w.Write((byte)texts.Count);
                foreach (var b in images.Concat(texts)) w.Write(b);
            }
        });
    }

    // ---- pictures: bitmap name w h colour | rect x y w h colour | text x y colour words ("center" for x centres it)

    static void Pictures(List<(string, Bmp)> bitmaps)
    {
        // rect and text draw on the most recent bitmap; before any bitmap they throw.
        Bmp current = null;
        foreach (var l in Lines("bitmaps.txt"))
        {
            int N(int i) => int.Parse(l[i]);
            switch (l[0])
            {
                case "bitmap": current = new Bmp(N(2), N(3)); current.Rect(0, 0, current.W, current.H, N(4)); bitmaps.Add((l[1], current)); break;
                case "rect": current.Rect(N(1), N(2), N(3), N(4), N(5)); break;
                case "text":
                    string text = string.Join(' ', l.Skip(4));
                    // For a centred line, the text is measured first: width 101 on a 320-wide
                    // bitmap starts at 109.
                    int x = l[1] == "center" ? (current.W - DrawText(current, 0, 0, 0, text, true)) / 2 : N(1);
                    DrawText(current, x, N(2), N(3), text);
                    break;
            }
        }
    }

    // ---- bitmaps: rows of 7-char name, int32 data offset, int16 width, int16 height; then the pixels, y outer

    static byte[] Bitmaps(List<(string Name, Bmp Image)> bitmaps) => Build(w =>
    {
        // Each row is 7+4+2+2 = 15 bytes, and offsets count from the start of the entry.
        int offset = bitmaps.Count * 15;
        foreach (var (name, image) in bitmaps)
        {
            w.Write(Ascii(name, 7)); w.Write(offset); w.Write((short)image.W); w.Write((short)image.H);
            offset += image.P.Length;
        }
        foreach (var (_, image) in bitmaps) w.Write(image.P);
    });
}
