namespace DorviNor.Desktop.Services;

/// <summary>
/// Code 128 subset B, the barcode the order number is printed as: plain ASCII (space to DEL),
/// a start code, a modulo-103 check code and the stop code.
/// </summary>
public static class Code128
{
    /// <summary>Bar and space widths of each code value; 106 is the stop code, with its final bar.</summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private const int StartB = 104, Stop = 106;

    /// <summary>Only characters subset B can carry are kept.</summary>
    private static string Printable(string? text) => new((text ?? "").Where(c => c >= ' ' && c <= (char)127).ToArray());

    /// <summary>Width in modules, without quiet zones: start, one code a character, check, and the 13-module stop.</summary>
    public static int Units(string? text)
    {
        var n = Printable(text).Length;
        return n == 0 ? 0 : 11 * (n + 2) + 13;
    }

    /// <summary>The modules left to right, true for dark; <paramref name="text"/> is what the bars carry, to print under them.</summary>
    public static bool[] Bars(string code, out string text)
    {
        text = Printable(code);
        if (text.Length == 0) return [];
        var values = new List<int> { StartB };
        values.AddRange(text.Select(c => c - 32));
        var check = StartB;
        for (var i = 1; i < values.Count; i++) check += values[i] * i;
        values.Add(check % 103);
        values.Add(Stop);

        var bars = new List<bool>();
        foreach (var value in values)
        {
            var dark = true;
            foreach (var width in Patterns[value])
            {
                bars.AddRange(Enumerable.Repeat(dark, width - '0'));
                dark = !dark;
            }
        }
        return bars.ToArray();
    }
}
