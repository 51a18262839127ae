/*
 * Holds the relay output's mode and formula, and turns SimHub formulas into numbers for the
 * plugin. Normalize replaces an undefined mode with Off and moves a legacy property name into the
 * formula. Evaluate turns any formula result into a nullable double: booleans become 1 or 0, time
 * spans become seconds, and strings are parsed with the invariant culture. Any exception gives
 * null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHubProGauge
{
    /// <summary>Settings of the on/off relay output.</summary>
    public class ProGaugeRelaySettings : NotifyBase
    {
        /// <summary>
        /// Each relay mode paired with its label text.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<RelayMode, string>> Modes = new[]
        {
            new KeyValuePair<RelayMode, string>(RelayMode.Off, "Always off"),
            new KeyValuePair<RelayMode, string>(RelayMode.WithSimHub, "On while SimHub is running"),
            new KeyValuePair<RelayMode, string>(RelayMode.WhileGameRunning, "On while a game is running"),
            new KeyValuePair<RelayMode, string>(RelayMode.Property, "On while a SimHub property / formula is true or not zero"),
        };

        RelayMode mode;
        /// <summary>
        /// Starts as an empty expression, and the setter also replaces null with an empty one, so
        /// Normalize and Evaluate always get a formula object.
        /// </summary>
        ExpressionValue formula = new ExpressionValue();

        // Older profiles stored a plain property name as "CustomProperty". It is read once,
        // migrated into the formula, then omitted whenever settings are saved again.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "CustomProperty")]
        string legacyPropertyName;

        public RelayMode Mode { get => mode; set { if (Set(ref mode, value)) OnPropertyChanged(nameof(IsProperty)); } }

        public ExpressionValue Formula { get => formula; set => Set(ref formula, value ?? new ExpressionValue()); }

        [JsonIgnore]
        public bool IsProperty => Mode == RelayMode.Property;

        public void Normalize()
        {
            // An undefined numeric mode read from stored settings falls back to Off.
            if (!Enum.IsDefined(typeof(RelayMode), mode)) Mode = RelayMode.Off;
            formula = ProGaugeFormula.Migrate(formula, legacyPropertyName);
            legacyPropertyName = null;
        }
    }

    internal static class ProGaugeFormula
    {
        public static ExpressionValue Migrate(ExpressionValue formula, string legacyPropertyName)
        {
            formula = formula ?? new ExpressionValue();
            // The legacy name is used only when the formula is empty, so an existing expression is
            // never overwritten.
            if (!string.IsNullOrWhiteSpace(legacyPropertyName) && formula.ExpressionIsNullOrWhiteSpace)
            {
                // Brackets and spaces are stripped before being added back once. For example, both
                // "Foo" and " [Foo] " become "[Foo]".
                formula.Expression = "[" + legacyPropertyName.Trim().TrimStart('[').TrimEnd(']') + "]";
            }
            return formula;
        }

        public static double? Evaluate(SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon.NCalcEngineBase engine, ExpressionValue formula, string context)
        {
            // A missing engine or an empty formula gives null without parsing.
            if (engine == null || formula == null || formula.ExpressionIsNullOrWhiteSpace) return null;
            try
            {
                var value = engine.ParseValue(formula, () => context);
                switch (value)
                {
                    case null: return null;
                    // For example, true gives 1, a time span of 1.5 minutes gives 90, the string
                    // "2.5" gives 2.5, and "abc" gives null.
                    case bool b: return b ? 1 : 0;
                    case TimeSpan span: return span.TotalSeconds;
                    case string s:
                        if (bool.TryParse(s, out var b2)) return b2 ? 1 : 0;
                        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : null;
                    // Other types are converted with the invariant culture. A value that cannot be
                    // converted throws, and the catch returns null.
                    default: return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { return null; }
        }
    }
}
