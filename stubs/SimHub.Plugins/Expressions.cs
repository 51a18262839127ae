// Stand-in for SimHub's formula support: a formula as saved in settings, and an engine that
// evaluates it with NCalc.
using System;
using Newtonsoft.Json;

namespace SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating
{
    public class ExpressionValue
    {
        public string Expression { get; set; }

        [JsonIgnore]
        public bool ExpressionIsNullOrWhiteSpace => string.IsNullOrWhiteSpace(Expression);
    }
}

namespace SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon
{
    using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

    public class NCalcEngineBase
    {
        /// <summary>
        /// Returns the formula's value. A formula that does not parse or evaluate throws; context
        /// names the formula's owner.
        /// </summary>
        public object ParseValue(ExpressionValue value, Func<string> context)
        {
            return new NCalc.Expression(value.Expression).Evaluate();
        }
    }
}
