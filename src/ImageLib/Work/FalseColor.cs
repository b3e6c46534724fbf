/*
 * Turns a value, nominally from 0 to 1, into an RGB color through piecewise-linear ramps. lerps
 * builds a ramp from explicit ascending stops, lerpv spaces colors evenly before handing them to
 * lerps, and lerp blends one channel. The named table holds the prebuilt ramps: find looks one up,
 * n cycles through the fluors subset of its keys, and dict samples every ramp.
 */
namespace CALTADEX.ImageLib.Work;

using System;
using System.Collections.Generic;
using System.Linq;
using f;

public static class FalseColor {
    /// <summary>
    /// Uses Math.Round's default ties-to-even rounding, so lerp(0, 255, 0.5) gives round(127.5) =
    /// 128; pos 0 returns a and pos 1 returns b.
    /// </summary>
    private static int lerp(int a, int b, double pos) {
        return (int)(Math.Round(b * pos + a * (1 - pos)));
    }

    private struct stop_t {
        public double pos { get; set; }
        public RGB color { get; set; }
    }

    /// <summary>
    /// Stops must be sorted by ascending pos. The returned function blends the first stop whose pos
    /// exceeds v with the stop before it. Values below the first stop take its color, and values at
    /// or past the last stop, or NaN, take the last color. An empty array makes stops[^1] throw.
    /// </summary>
    private static Func<double, RGB> lerps(params stop_t[] stops) {
        return v => {
            for (var x = 0; x < stops.Length; x++) {
                if (stops[x].pos > v) {
                    if (x == 0) {
                        return stops[0].color;
                    }

                    // Stop x-1 did not exceed v, so the denominator is strictly positive and m
                    // lies in [0, 1), even where two stops share a position.
                    var m = (v - stops[x - 1].pos) / (stops[x].pos - stops[x - 1].pos);
                    return new RGB(
                        lerp(stops[x - 1].color.r, stops[x].color.r, m),
                        lerp(stops[x - 1].color.g, stops[x].color.g, m),
                        lerp(stops[x - 1].color.b, stops[x].color.b, m)
                    );
                }
            }

            return stops[^1].color;
        };
    }

    /// <summary>
    /// Three colors get positions 0, 0.5 and 1.
    /// </summary>
    private static Func<double, RGB> lerpv(params RGB[] stops) {
        return lerps(stops.Select((c, i) => new stop_t {
            pos = ((double)i) / (stops.Length - 1),
            color = c
        }).ToArray());
    }

    /// <summary>
    /// Unknown names fall back to blackOnWhite, and a null name makes TryGetValue throw.
    /// </summary>
    public static Func<double, RGB> find(string name) {
        if (!named.TryGetValue(name, out var rtn)) {
            return named["blackOnWhite"];
        }

        return rtn;
    }

    /// <summary>
    /// Each thresh ramp repeats its threshold position so the color jumps there. In thresh25, v =
    /// 0.2 gives m = 0.8 and blue round(255*0.8 + 64*0.2) = 217, while v = 0.25 passes both 0.25
    /// stops and yields (64, 0, 0).
    /// </summary>
    public static readonly Dictionary<string, Func<double, RGB>> named = new() {
        { "whiteOnBlack", lerpv(RGB.black, RGB.white) },
        { "blackOnWhite", lerpv(RGB.white, RGB.black) },
        { "redOnBlack", lerpv(RGB.black, RGB.red) },
        { "greenOnBlack", lerpv(RGB.black, RGB.green) },
        { "blueOnBlack", lerpv(RGB.black, RGB.blue) },
        { "yellowOnBlack", lerpv(RGB.black, RGB.yellow) },
        { "cyanOnBlack", lerpv(RGB.black, RGB.cyan) },
        { "magentaOnBlack", lerpv(RGB.black, RGB.magenta) },
        { "silver", lerpv(new RGB(255, 255, 236), new RGB(102, 51, 0)) },
        { "coomassie", lerpv(new RGB(236, 236, 255), new RGB(0, 0, 128)) },
        { "false1", lerpv(new RGB(0, 0, 255), new RGB(0, 255, 0), new RGB(255, 0, 0)) },
        { "false2", lerpv(new RGB(255, 255, 0), new RGB(255, 0, 255), new RGB(0, 255, 255)) },
        { "false3", lerpv(new RGB(0, 0, 0), new RGB(255, 0, 0), new RGB(255, 255, 0), new RGB(0, 0, 255), new RGB(0, 255, 255), new RGB(255, 255, 255)) },
        { "thresh10", lerps(
              new stop_t { pos = 0, color = new RGB(0, 0, 64) },
              new stop_t { pos = 0.1, color = new RGB(0, 0, 255) },
              new stop_t { pos = 0.1, color = new RGB(64, 0, 0) },
              new stop_t { pos = 1, color = new RGB(255, 0, 0) }
        ) },
        { "thresh25", lerps(
              new stop_t { pos = 0, color = new RGB(0, 0, 64) },
              new stop_t { pos = 0.25, color = new RGB(0, 0, 255) },
              new stop_t { pos = 0.25, color = new RGB(64, 0, 0) },
              new stop_t { pos = 1, color = new RGB(255, 0, 0) }
        ) },
        { "thresh50", lerps(
              new stop_t { pos = 0, color = new RGB(0, 0, 64) },
              new stop_t { pos = 0.5, color = new RGB(0, 0, 255) },
              new stop_t { pos = 0.5, color = new RGB(64, 0, 0) },
              new stop_t { pos = 1, color = new RGB(255, 0, 0) }
        ) },
        { "thresh75", lerps(
              new stop_t { pos = 0, color = new RGB(0, 0, 64) },
              new stop_t { pos = 0.75, color = new RGB(0, 0, 255) },
              new stop_t { pos = 0.75, color = new RGB(64, 0, 0) },
              new stop_t { pos = 1, color = new RGB(255, 0, 0) }
        ) },
        { "thresh90", lerps(
              new stop_t { pos = 0, color = new RGB(0, 0, 64) },
              new stop_t { pos = 0.9, color = new RGB(0, 0, 255) },
              new stop_t { pos = 0.9, color = new RGB(64, 0, 0) },
              new stop_t { pos = 1, color = new RGB(255, 0, 0) }
        ) },
        { "rgb", lerpv(new RGB(255, 0, 0), new RGB(0, 255, 0), new RGB(0, 0, 255)) }
    };

    public static readonly string[] fluors = new string[] {
        "redOnBlack",
        "greenOnBlack",
        "blueOnBlack",
        "cyanOnBlack",
    };

    /// <summary>
    /// Wraps i over the four fluors, so n(5) is greenOnBlack; a negative i leaves a negative
    /// remainder and the index throws.
    /// </summary>
    public static string n(int i) {
        return fluors[i % fluors.Length];
    }

    /// <summary>
    /// Samples every named ramp at 0, 0.25, 0.5, 0.75 and 1, keyed by the same name.
    /// </summary>
    internal static Dictionary<string, RGB[]> dict() {
        var rtn = new Dictionary<string, RGB[]>();
        foreach (var v in named.Keys) {
            rtn.Add(v, new[]{
                named[v](0),
                named[v](0.25),
                named[v](0.50),
                named[v](0.75),
                named[v](1.0),
            });
        }

        return rtn;
    }
}
