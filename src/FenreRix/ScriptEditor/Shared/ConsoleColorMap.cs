/*
 * Translates between the sixteen ConsoleColor values and System.Drawing colors through one shared
 * table of packed ARGB integers. The forward indexer looks a console color up by key. The reverse
 * indexer scans the table for an entry whose packed value equals the color's, so only exact
 * matches map back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Mapping between Console and Drawing Colors
    /// </summary>
    internal class ConsoleColorMap
    {
        /// <summary>
        /// The single shared instance, built by the static constructor before the class is first
        /// used; MonadHostRowUI reaches the table only through it.
        /// </summary>
        static public ConsoleColorMap Map;        
        /// <summary>
        /// Keyed by console color; values come from Color.ToArgb, so each one packs alpha 255 and
        /// the three channels into one int.
        /// </summary>
        Dictionary<ConsoleColor, int> _map;

        static ConsoleColorMap()
        {
            Map = new ConsoleColorMap();
        }

        /// <summary>
        /// Private, so the table is built once, for Map; Dictionary.Add would throw if a console
        /// color were added twice.
        /// </summary>
        private ConsoleColorMap()
        {
            _map = new Dictionary<ConsoleColor, int>();
            _map.Add(ConsoleColor.Black, Color.FromArgb(0x00, 0x00, 0x00).ToArgb());
            _map.Add(ConsoleColor.DarkBlue, Color.FromArgb(0x00, 0x00, 0x80).ToArgb());
            _map.Add(ConsoleColor.DarkGreen, Color.FromArgb(0x00, 0x80, 0x00).ToArgb());
            _map.Add(ConsoleColor.DarkCyan, Color.FromArgb(0x00, 0x80, 0x80).ToArgb());
            _map.Add(ConsoleColor.DarkRed, Color.FromArgb(0x80, 0x00, 0x00).ToArgb());
            _map.Add(ConsoleColor.DarkMagenta, Color.FromArgb(1, 36, 86).ToArgb());
            _map.Add(ConsoleColor.DarkYellow, Color.FromArgb(238, 237, 240).ToArgb());
            _map.Add(ConsoleColor.Gray, Color.FromArgb(0xc0, 0xc0, 0xc0).ToArgb());
            _map.Add(ConsoleColor.DarkGray, Color.FromArgb(0x80, 0x80, 0x80).ToArgb());
            _map.Add(ConsoleColor.Blue, Color.FromArgb(0x00, 0x00, 0xff).ToArgb());
            _map.Add(ConsoleColor.Green, Color.FromArgb(0x00, 0xff, 0x00).ToArgb());
            _map.Add(ConsoleColor.Cyan, Color.FromArgb(0x00, 0xff, 0xff).ToArgb());
            _map.Add(ConsoleColor.Red, Color.FromArgb(0xff, 0x00, 0x00).ToArgb());
            _map.Add(ConsoleColor.Magenta, Color.FromArgb(0xff, 0x00, 0xff).ToArgb());
            _map.Add(ConsoleColor.Yellow, Color.FromArgb(0xff, 0xff, 0x00).ToArgb());
            _map.Add(ConsoleColor.White, Color.FromArgb(0xff, 0xff, 0xff).ToArgb());
        }

        /// <summary>
        /// Convert a Console (Int) color into a Drawing Color
        /// </summary>
        public Color this[ConsoleColor cc]
        {
            get {
                // Rebuilds a Color from the stored int, e.g. ConsoleColor.Blue gives ARGB
                // 255,0,0,255; a value outside the table raises KeyNotFoundException.
                return Color.FromArgb(_map[cc]);
            }
        }

        /// <summary>
        /// Convert a Drawing Color into a Console Color
        /// </summary>
        public ConsoleColor this[Color c]
        {
            get {
                ConsoleColor result;
                try
                {
                    result = _map.First(
                        delegate(KeyValuePair<ConsoleColor, int> p)
                        {
                            return c.ToArgb() == p.Value;
                        }
                    ).Key;
                }
                catch (InvalidOperationException)
                {
                    // First throws when nothing matches, e.g. for a color with alpha below 255 or
                    // any shade not in the table; the caller then gets -1, which is no named
                    // ConsoleColor.
                    result = (ConsoleColor)(-1);
                }
                return result;
            }
        }
    }
}
