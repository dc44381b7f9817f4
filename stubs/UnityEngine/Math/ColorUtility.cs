// Stand-in of UnityEngine.ColorUtility: parses HTML colour strings (#RGB, #RGBA, #RRGGBB, #RRGGBBAA and Unity's named colours).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public partial class ColorUtility
    {
        static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "ff0000", ["cyan"] = "00ffff", ["blue"] = "0000ff", ["darkblue"] = "0000a0",
            ["lightblue"] = "add8e6", ["purple"] = "800080", ["yellow"] = "ffff00", ["lime"] = "00ff00",
            ["fuchsia"] = "ff00ff", ["white"] = "ffffff", ["silver"] = "c0c0c0", ["grey"] = "808080",
            ["black"] = "000000", ["orange"] = "ffa500", ["brown"] = "a52a2a", ["maroon"] = "800000",
            ["green"] = "008000", ["olive"] = "808000", ["navy"] = "000080", ["teal"] = "008080",
            ["aqua"] = "00ffff", ["magenta"] = "ff00ff"
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex;
            if (htmlString[0] == '#') hex = htmlString.Substring(1);
            else if (!Named.TryGetValue(htmlString, out hex)) return false;
            // Short forms double each digit: #RGB is #RRGGBB, #RGBA is #RRGGBBAA.
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = new char[hex.Length * 2];
                for (int i = 0; i < hex.Length; i++) wide[2 * i] = wide[2 * i + 1] = hex[i];
                hex = new string(wide);
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value)) return false;
            if (hex.Length == 6) value = value << 8 | 0xff;
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
}
