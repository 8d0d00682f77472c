/*
 * Holds a fixed table of scanner manuals sorted into named series, for looking up a model's manual
 * and its picture. Each group pairs a series label with its model entries. Each entry gives three
 * strings in this order: the model name, the web address of its manual, and an avares asset URI
 * for its image. The image string has the form ManualImageConverter accepts, so a view can bind it
 * straight to an image. Many models reuse another model's picture, for example CS8515 points at
 * the CS7505 image and M60 at the F-1900 image.
 */
using System.Collections.Generic;

namespace Scanner.Desktop.Features.Support;

public static partial class ManualCatalog
{
    /// <summary>
    /// Built once when the class is first used, so every caller reads the same list. Groups and the
    /// entries inside them keep the order written here, which is the order a consumer walking the
    /// list will show. Labels and model names are plain strings with no checks. They keep their
    /// spacing and casing as written, so "HS 系列" has a space and "C系列" does not. Shared image paths
    /// are the same text, so the converter's cache, keyed by exact URI text, decodes such a picture
    /// once for all models that use it.
    /// </summary>
    public static IReadOnlyList<ManualCatalogGroup> Groups { get; } =
    [
        new(
            "C pro系列",
            [
                new("CS7501", "https://docs1.manuals.example/cs7501/", "avares://Scanner.Desktop/Assets/ManualModels/CS7501.webp"),
                new("CS7505", "https://docs1.manuals.example/cs7505/", "avares://Scanner.Desktop/Assets/ManualModels/CS7505.webp"),
                new("CS8501", "https://docs1.manuals.example/cs8501/", "avares://Scanner.Desktop/Assets/ManualModels/CS8501.webp"),
                new("CS8515", "https://docs1.manuals.example/cs8515/", "avares://Scanner.Desktop/Assets/ManualModels/CS7505.webp"),
                new("CS9000", "https://docs1.manuals.example/cs9000/", "avares://Scanner.Desktop/Assets/ManualModels/CS9000.webp"),
                new("CS9501", "https://docs1.manuals.example/cs9501/", "avares://Scanner.Desktop/Assets/ManualModels/CS9501.webp")
            ]),
        new(
            "C系列",
            [
                new("C740", "https://docs1.manuals.example/c740/", "avares://Scanner.Desktop/Assets/ManualModels/C740.webp"),
                new("C750", "https://docs1.manuals.example/c750/", "avares://Scanner.Desktop/Assets/ManualModels/C750.webp"),
                new("C850_B2C", "https://docs1.manuals.example/c850-b2c/", "avares://Scanner.Desktop/Assets/ManualModels/C850_B2C.webp"),
                new("C990", "https://docs1.manuals.example/c990/", "avares://Scanner.Desktop/Assets/ManualModels/C990.webp")
            ]),
        new(
            "DS系列",
            [
                new("DS-8100", "https://docs1.manuals.example/ds-8100/", "avares://Scanner.Desktop/Assets/ManualModels/DS-8100.webp"),
                new("DS2800", "https://docs1.manuals.example/ds2800/", "avares://Scanner.Desktop/Assets/ManualModels/DS-8100.webp"),
                new("DS5000", "https://docs1.manuals.example/ds5000/", "avares://Scanner.Desktop/Assets/ManualModels/DS5000.webp"),
                new("DS7500", "https://docs1.manuals.example/ds7500/", "avares://Scanner.Desktop/Assets/ManualModels/DS5000.webp"),
                new("DS8500", "https://docs1.manuals.example/ds8500/", "avares://Scanner.Desktop/Assets/ManualModels/DS8500.webp")
            ]),
        new(
            "E系列",
            [
                new("E740", "https://docs1.manuals.example/e740/", "avares://Scanner.Desktop/Assets/ManualModels/E740.webp"),
                new("E800", "https://docs1.manuals.example/e800/", "avares://Scanner.Desktop/Assets/ManualModels/E800.webp"),
                new("E950", "https://docs1.manuals.example/e950/", "avares://Scanner.Desktop/Assets/ManualModels/E950.webp")
            ]),
        new(
            "F系列",
            [
                new("F-1900", "https://docs1.manuals.example/f-1900/", "avares://Scanner.Desktop/Assets/ManualModels/F-1900.webp"),
                new("F18W", "https://docs1.manuals.example/f18w/", "avares://Scanner.Desktop/Assets/ManualModels/F18W.webp"),
                new("F19", "https://docs1.manuals.example/f19/", "avares://Scanner.Desktop/Assets/ManualModels/F19.webp"),
                new("F20", "https://docs1.manuals.example/f20/", "avares://Scanner.Desktop/Assets/ManualModels/F18W.webp")
            ]),
        new(
            "GY系列",
            [
                new("GY-50U", "https://docs.manuals.example/gy-50u/", "avares://Scanner.Desktop/Assets/ManualModels/GY-50U.webp"),
                new("GY-60U", "https://docs.manuals.example/gy-60u/", "avares://Scanner.Desktop/Assets/ManualModels/GY-60U.webp"),
                new("GY-70U", "https://docs.manuals.example/gy-70u/", "avares://Scanner.Desktop/Assets/ManualModels/GY-50U.webp"),
                new("GY-80U", "https://docs.manuals.example/gy-80u/", "avares://Scanner.Desktop/Assets/ManualModels/GY-60U.webp")
            ]),
        new(
            "H系列",
            [
                new("H3", "https://docs1.manuals.example/h3/", "avares://Scanner.Desktop/Assets/ManualModels/H3.webp"),
                new("H8", "https://docs1.manuals.example/h8/", "avares://Scanner.Desktop/Assets/ManualModels/H8.webp")
            ]),
        new(
            "HS 系列",
            [
                new("HS1100", "https://docs1.manuals.example/hs1100/", "avares://Scanner.Desktop/Assets/ManualModels/HS1100.webp"),
                new("HS1200", "https://docs1.manuals.example/hs1200/", "avares://Scanner.Desktop/Assets/ManualModels/HS1200.webp"),
                new("HS3150", "https://docs1.manuals.example/hs3150/", "avares://Scanner.Desktop/Assets/ManualModels/HS3150.webp"),
                new("HS3250", "https://docs1.manuals.example/hs3250/", "avares://Scanner.Desktop/Assets/ManualModels/HS3250.webp")
            ]),
        new(
            "K系列",
            [
                new("K20", "https://docs1.manuals.example/k20/", "avares://Scanner.Desktop/Assets/ManualModels/K20.webp"),
                new("K28", "https://docs1.manuals.example/k28/", "avares://Scanner.Desktop/Assets/ManualModels/K28.webp")
            ]),
        new(
            "L系列",
            [
                new("L3", "https://docs1.manuals.example/l3/", "avares://Scanner.Desktop/Assets/ManualModels/L3.webp"),
                new("L5", "https://docs1.manuals.example/l5/", "avares://Scanner.Desktop/Assets/ManualModels/L5.webp"),
                new("L6", "https://docs1.manuals.example/l6/", "avares://Scanner.Desktop/Assets/ManualModels/L6.webp"),
                new("L6BL", "https://docs1.manuals.example/l6bl/", "avares://Scanner.Desktop/Assets/ManualModels/L6.webp"),
                new("L8", "https://docs1.manuals.example/l8/", "avares://Scanner.Desktop/Assets/ManualModels/L8.webp"),
                new("L8BL", "https://docs1.manuals.example/l8bl/", "avares://Scanner.Desktop/Assets/ManualModels/L8.webp")
            ]),
        new(
            "M系列",
            [
                new("M1", "https://docs2.manuals.example/m1/", "avares://Scanner.Desktop/Assets/ManualModels/M1.webp"),
                new("M5", "https://docs2.manuals.example/m5/", "avares://Scanner.Desktop/Assets/ManualModels/M1.webp"),
                new("M60", "https://docs2.manuals.example/m60/", "avares://Scanner.Desktop/Assets/ManualModels/F-1900.webp"),
                new("M80", "https://docs2.manuals.example/m80/", "avares://Scanner.Desktop/Assets/ManualModels/F-1900.webp")
            ]),
        new(
            "NT系列",
            [
                new("NT-1228BC", "https://docs2.manuals.example/nt-1228bc/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1228BC.webp"),
                new("NT-1228BL", "https://docs2.manuals.example/nt-1228bl/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1228BL.webp"),
                new("NT-2028", "https://docs2.manuals.example/nt-2028/", "avares://Scanner.Desktop/Assets/ManualModels/NT-2028.webp"),
                new("NT-6500", "https://docs2.manuals.example/nt-6500/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1228BC.webp"),
                new("NT-8080", "https://docs2.manuals.example/nt-8080/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1228BC.webp")
            ]),
        new(
            "RF系列",
            [
                new("RF5520", "https://docs2.manuals.example/rf5520/", "avares://Scanner.Desktop/Assets/ManualModels/RF5520.webp"),
                new("RF5520U", "https://docs2.manuals.example/rf5520u/", "avares://Scanner.Desktop/Assets/ManualModels/RF5520.webp"),
                new("RF9520X", "https://docs2.manuals.example/rf9520x/", "avares://Scanner.Desktop/Assets/ManualModels/RF5520.webp")
            ]),
        new(
            "RS系列",
            [
                new("RS-8000BT", "https://docs2.manuals.example/rs-8000bt/", "avares://Scanner.Desktop/Assets/ManualModels/RS-8000BT.webp"),
                new("RS-9000BT", "https://docs2.manuals.example/rs-9000bt/", "avares://Scanner.Desktop/Assets/ManualModels/RS-9000BT.webp")
            ]),
        new(
            "RW 系列",
            [
                new("RW-185", "https://docs2.manuals.example/rw-185/", "avares://Scanner.Desktop/Assets/ManualModels/RW-185.webp")
            ]),
        new(
            "S系列",
            [
                new("S3", "https://docs2.manuals.example/s3/", "avares://Scanner.Desktop/Assets/ManualModels/S3.webp"),
                new("S6", "https://docs2.manuals.example/s6/", "avares://Scanner.Desktop/Assets/ManualModels/S6.webp"),
                new("S8", "https://docs2.manuals.example/s8/", "avares://Scanner.Desktop/Assets/ManualModels/S6.webp")
            ]),
        new(
            "U 系列",
            [
                new("U820", "https://docs2.manuals.example/u820/", "avares://Scanner.Desktop/Assets/ManualModels/U820.webp")
            ]),
        new(
            "W系列",
            [
                new("W6-X", "https://docs2.manuals.example/w6-x/", "avares://Scanner.Desktop/Assets/ManualModels/W6-X.webp"),
                new("W8-X", "https://docs2.manuals.example/w8-x/", "avares://Scanner.Desktop/Assets/ManualModels/W8-X.webp"),
                new("W22", "https://docs2.manuals.example/w22/", "avares://Scanner.Desktop/Assets/ManualModels/W22.webp")
            ]),
        new(
            "X系列",
            [
                new("X-6800", "https://docs2.manuals.example/x-6800/", "avares://Scanner.Desktop/Assets/ManualModels/X-6800.webp")
            ]),
        new(
            "ZHW",
            [
                new("R2L", "https://docs2.manuals.example/r2l/", "avares://Scanner.Desktop/Assets/ManualModels/R2L.webp")
            ]),
        new(
            "固扫模组",
            [
                new("NT-91", "https://docs.manuals.example/nt-91/", "avares://Scanner.Desktop/Assets/ManualModels/NT-91.webp"),
                new("NT-480", "https://docs.manuals.example/nt-480/", "avares://Scanner.Desktop/Assets/ManualModels/NT-480.webp")
            ]),
        new(
            "老款Z系列",
            [
                new("M9", "https://docs2.manuals.example/m9/", "avares://Scanner.Desktop/Assets/ManualModels/M9.webp"),
                new("NT-2100", "https://docs2.manuals.example/nt-2100/", "avares://Scanner.Desktop/Assets/ManualModels/NT-2100.webp")
            ]),
        new(
            "镭达系列",
            [
                new("I5", "https://docs2.manuals.example/i5/", "avares://Scanner.Desktop/Assets/ManualModels/I5.webp"),
                new("NT-1202", "https://docs2.manuals.example/nt-1202/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1202.webp"),
                new("NT-1202W", "https://docs2.manuals.example/nt-1202w/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1202.webp"),
                new("NT-1203L", "https://docs2.manuals.example/nt-1203l/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1202.webp"),
                new("NT-1288", "https://docs2.manuals.example/nt-1288/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1288.webp"),
                new("NT-1950", "https://docs2.manuals.example/nt-1950/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1288.webp"),
                new("NT-1988", "https://docs2.manuals.example/nt-1988/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1988.webp"),
                new("NT-12895", "https://docs2.manuals.example/nt-12895/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1288.webp"),
                new("RD-2023", "https://docs2.manuals.example/rd-2023/", "avares://Scanner.Desktop/Assets/ManualModels/NT-1288.webp"),
                new("RD-I8", "https://docs2.manuals.example/rd-i8/", "avares://Scanner.Desktop/Assets/ManualModels/RD-I8.webp"),
                new("RD1200", "https://docs2.manuals.example/rd1200/", "avares://Scanner.Desktop/Assets/ManualModels/RD1200.webp"),
                new("RD1202W", "https://docs2.manuals.example/rd1202w/", "avares://Scanner.Desktop/Assets/ManualModels/RD1202W.webp"),
                new("RD1203L", "https://docs2.manuals.example/rd1203l/", "avares://Scanner.Desktop/Assets/ManualModels/RD1203L.webp"),
                new("RD1900", "https://docs2.manuals.example/rd1900/", "avares://Scanner.Desktop/Assets/ManualModels/RD1900.webp"),
                new("RD1950", "https://docs2.manuals.example/rd1950/", "avares://Scanner.Desktop/Assets/ManualModels/RD1900.webp")
            ]),
        new(
            "扫描平台",
            [
                new("A5", "https://docs.manuals.example/a5/", "avares://Scanner.Desktop/Assets/ManualModels/A5.webp"),
                new("A6", "https://docs.manuals.example/a6/", "avares://Scanner.Desktop/Assets/ManualModels/A6.webp"),
                new("A8", "https://docs.manuals.example/a8/", "avares://Scanner.Desktop/Assets/ManualModels/A8.webp"),
                new("CN-40", "https://docs.manuals.example/cn-40/", "avares://Scanner.Desktop/Assets/ManualModels/CN-40.webp"),
                new("DP9280G", "https://docs.manuals.example/dp9280g/", "avares://Scanner.Desktop/Assets/ManualModels/DP9280G.webp"),
                new("NT-2055M", "https://docs.manuals.example/nt-2055m/", "avares://Scanner.Desktop/Assets/ManualModels/NT-2055M.webp"),
                new("NT-2085 pro", "https://docs.manuals.example/nt-2085-pro/", "avares://Scanner.Desktop/Assets/ManualModels/NT-2085-pro.webp")
            ]),
        new(
            "支付盒子",
            [
                new("F9-W", "https://docs.manuals.example/f9-w/", "avares://Scanner.Desktop/Assets/ManualModels/F9-W.webp"),
                new("NT-20", "https://docs.manuals.example/nt-20/", "avares://Scanner.Desktop/Assets/ManualModels/NT-20.webp"),
                new("NT-2016", "https://docs.manuals.example/nt-2016/", "avares://Scanner.Desktop/Assets/ManualModels/NT-2016.webp"),
                new("NT-5090", "https://docs.manuals.example/nt-5090/", "avares://Scanner.Desktop/Assets/ManualModels/NT-5090.webp")
            ])
    ];
}
