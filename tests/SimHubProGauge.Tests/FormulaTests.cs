/*
 * Checks that ProGaugeFormula.Evaluate turns NCalc results into numbers: booleans become 1 or 0
 * and numeric or boolean text is parsed. A null, blank, malformed or non-numeric formula, or a
 * null engine, gives null.
 */
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;
using Xunit;

namespace SimHubProGauge.Tests
{
    public class FormulaTests
    {
        static readonly NCalcEngineBase Engine = new NCalcEngineBase();

        static double? Evaluate(string expression) =>
            ProGaugeFormula.Evaluate(Engine, new ExpressionValue { Expression = expression }, "test");

        [Fact]
        public void FormulaValuesBecomeNumbers()
        {
            Assert.Equal(7.5, Evaluate("3 * 2.5"));
            Assert.Equal(1, Evaluate("2 > 1"));
            Assert.Equal(0, Evaluate("2 < 1"));
            // Quoted text is still parsed: 'True' gives 1 and '1.5' gives 1.5.
            Assert.Equal(1, Evaluate("'True'"));
            Assert.Equal(1.5, Evaluate("'1.5'"));
        }

        [Fact]
        public void EmptyBadOrTextFormulaGivesNoValue()
        {
            Assert.Null(Evaluate(null));
            Assert.Null(Evaluate("  "));
            Assert.Null(Evaluate("3 *"));
            Assert.Null(Evaluate("'fast'"));
            Assert.Null(ProGaugeFormula.Evaluate(null, new ExpressionValue { Expression = "1" }, "test"));
        }
    }
}
