/*
 * Turns command-line tokens into checked gear settings and derives the keyway and spline sizes
 * from the bore diameter. Parse first collects "--name value" pairs, then reads each known
 * setting, using a default when it is absent or blank. It then checks the ranges and that the bore
 * fits inside the tooth roots, throwing ArgumentException on any rejection. Choice values are
 * stored in their canonical lowercase spelling, so later code can compare them ordinally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace _tellezo.SolidWorksDemo
{
    internal sealed class GearParameters
    {
        public const int DefaultTeeth = 40;
        public const double DefaultModuleMm = 2.0;
        public const double DefaultThicknessMm = 12.0;
        public const double DefaultBoreDiameterMm = 16.0;
        public const double PressureAngleDegrees = 20.0;
        public const string BoreFeatureKeyway = "keyway";
        public const string BoreFeatureSpline = "spline";
        public const string AppearanceGraphite = "graphite";
        public const string AppearanceBlue = "blue";
        public const string AppearanceSilver = "silver";

        /// <summary>
        /// The setters are private, so values come only from Parse or from the two checking Set
        /// methods.
        /// </summary>
        public int Teeth { get; private set; }
        public double ModuleMm { get; private set; }
        public double ThicknessMm { get; private set; }
        public double BoreDiameterMm { get; private set; }
        public string BoreFeature { get; private set; }
        public string Appearance { get; private set; }
        public double KeywayWidthMm
        {
            get
            {
                // Keyway width steps with the bore diameter: up to 12 mm gives 4, up to 17 gives
                // 5, up to 22 gives 6, and anything larger gives 8.
                if (BoreDiameterMm <= 12.0)
                {
                    return 4.0;
                }

                if (BoreDiameterMm <= 17.0)
                {
                    return 5.0;
                }

                if (BoreDiameterMm <= 22.0)
                {
                    return 6.0;
                }

                return 8.0;
            }
        }
        public double KeywayDepthMm
        {
            // The depth is half the keyway width with a floor of 2 mm. Widths 4, 5, 6 and 8 give
            // depths 2, 2.5, 3 and 4.
            get { return Math.Max(2.0, KeywayWidthMm * 0.5); }
        }
        public double SplineGrooveWidthMm
        {
            // The default 16 mm bore gives 0.18 × 16 = 2.88 mm. Bores under about 13.3 mm get the
            // 2.4 mm floor.
            get { return Math.Max(2.4, BoreDiameterMm * 0.18); }
        }
        public double SplineDepthMm
        {
            // The 1.5 mm floor applies to bores under 15 mm. A 16 mm bore gives 1.6.
            get { return Math.Max(1.5, BoreDiameterMm * 0.10); }
        }

        public static GearParameters Parse(string[] args)
        {
            // Options not read below stay in the dictionary and are ignored, including an
            // installation selector that the caller passes through.
            var options = ParseOptions(args);
            var parameters = new GearParameters
            {
                Teeth = ReadInt(options, "teeth", DefaultTeeth),
                ModuleMm = ReadDouble(options, "module-mm", DefaultModuleMm),
                ThicknessMm = ReadDouble(options, "thickness-mm", DefaultThicknessMm),
                BoreDiameterMm = ReadDouble(options, "bore-mm", DefaultBoreDiameterMm),
                BoreFeature = ReadChoice(options, "bore-feature", BoreFeatureKeyway,
                    BoreFeatureKeyway, BoreFeatureSpline),
                Appearance = ReadChoice(options, "appearance", AppearanceGraphite,
                    AppearanceGraphite, AppearanceBlue, AppearanceSilver)
            };

            // Validate runs only after every field is set, because the bore limit depends on teeth
            // and module together.
            parameters.Validate();
            return parameters;
        }

        /// <summary>
        /// The keys are camelCase. The fixed pressure angle is included even though it is not a
        /// setting.
        /// </summary>
        public Dictionary<string, object> ToPublicDictionary()
        {
            return new Dictionary<string, object>
            {
                { "teeth", Teeth },
                { "moduleMm", ModuleMm },
                { "thicknessMm", ThicknessMm },
                { "boreDiameterMm", BoreDiameterMm },
                { "pressureAngleDegrees", PressureAngleDegrees },
                { "boreFeature", BoreFeature },
                { "appearance", Appearance }
            };
        }

        /// <summary>
        /// Any letter case is accepted and the canonical spelling is stored; an unknown value
        /// throws ArgumentException. Validate is not run again.
        /// </summary>
        public void SetBoreFeature(string value)
        {
            BoreFeature = RequireChoice("bore-feature", value, BoreFeatureKeyway, BoreFeatureSpline);
        }

        public void SetAppearance(string value)
        {
            Appearance = RequireChoice("appearance", value,
                AppearanceGraphite, AppearanceBlue, AppearanceSilver);
        }

        private void Validate()
        {
            if (Teeth < 12 || Teeth > 120)
            {
                throw new ArgumentException("齿数必须在 12 到 120 之间。");
            }

            if (ModuleMm < 0.5 || ModuleMm > 10.0)
            {
                throw new ArgumentException("模数必须在 0.5 到 10 mm 之间。");
            }

            if (ThicknessMm < 2.0 || ThicknessMm > 100.0)
            {
                throw new ArgumentException("厚度必须在 2 到 100 mm 之间。");
            }

            if (BoreDiameterMm < 0.0)
            {
                throw new ArgumentException("中心孔直径不能小于 0。");
            }

            // Both bore features need at least 6 mm, so this is the lower bound that counts.
            if (BoreDiameterMm < 6.0)
            {
                throw new ArgumentException("平键槽或花键槽要求中心孔直径至少为 6 mm。");
            }

            // The bore must leave one module of material under the tooth root: pitch radius m·z/2,
            // root radius 1.25·m less, maximum bore 2·(root − m). The defaults give a pitch radius
            // of 40, a root of 37.5 and a 71 mm limit. With 12 teeth at 0.5 mm the limit is 3.75
            // mm, below the 6 mm minimum, so that combination always fails.
            var pitchRadius = ModuleMm * Teeth / 2.0;
            var rootRadius = pitchRadius - 1.25 * ModuleMm;
            var maximumBore = Math.Max(0.0, 2.0 * (rootRadius - ModuleMm));
            if (BoreDiameterMm > maximumBore)
            {
                throw new ArgumentException(string.Format(
                    CultureInfo.InvariantCulture,
                    "当前齿轮的中心孔直径不能超过 {0:0.###} mm。", maximumBore));
            }
        }

        private static Dictionary<string, string> ParseOptions(string[] args)
        {
            // Option names match in any letter case, and a repeated name keeps its last value.
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < args.Length; index++)
            {
                var current = args[index] ?? string.Empty;
                // Tokens that do not start with "--" are skipped, so stray words are ignored.
                if (!current.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                var name = current.Substring(2);
                // A name at the end of the arguments, or followed directly by another "--" token,
                // throws. As a result, no value can itself begin with "--".
                if (index + 1 >= args.Length || (args[index + 1] ?? string.Empty).StartsWith("--", StringComparison.Ordinal))
                {
                    throw new ArgumentException("参数 --" + name + " 缺少值。");
                }

                // The pre-increment consumes the value token, so the loop resumes after it. A null
                // value is stored as null and later read as absent.
                options[name] = args[++index];
            }

            return options;
        }

        private static int ReadInt(Dictionary<string, string> options, string name, int fallback)
        {
            string raw;
            // A missing or blank value returns the default instead of failing.
            if (!options.TryGetValue(name, out raw) || string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            int parsed;
            // Parsing uses the invariant culture, so the result does not depend on the machine's
            // locale. A leading sign and surrounding white space are allowed.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                throw new ArgumentException("参数 --" + name + " 必须是整数。");
            }

            return parsed;
        }

        private static double ReadDouble(Dictionary<string, string> options, string name, double fallback)
        {
            string raw;
            if (!options.TryGetValue(name, out raw) || string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            double parsed;
            // NaN is rejected here because every range comparison in Validate is false for NaN, so
            // the value would pass them all. With the invariant culture a dot is the decimal
            // separator and exponents are accepted.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                || double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                throw new ArgumentException("参数 --" + name + " 必须是有效数字。");
            }

            return parsed;
        }

        private static string ReadChoice(Dictionary<string, string> options, string name,
            string fallback, params string[] allowedValues)
        {
            string raw;
            if (!options.TryGetValue(name, out raw) || string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            return RequireChoice(name, raw, allowedValues);
        }

        /// <summary>
        /// The method returns the allowed value's own spelling rather than the input, so "SPLINE"
        /// is stored as "spline". The error lists every allowed value.
        /// </summary>
        private static string RequireChoice(string name, string value, params string[] allowedValues)
        {
            for (var index = 0; index < allowedValues.Length; index++)
            {
                if (string.Equals(value, allowedValues[index], StringComparison.OrdinalIgnoreCase))
                {
                    return allowedValues[index];
                }
            }

            throw new ArgumentException("参数 --" + name + " 只支持：" + string.Join("、", allowedValues) + "。");
        }
    }
}
