using Jint;
using Jint.Native.Json;
using MShared.Common;
using MStation.Interfaces;

namespace MStation.Devices
{
    /// <summary>
    /// Evaluates a light's judgement, a JavaScript expression over d: device id to its relay states.
    /// </summary>
    public class JSLightEvaluator
    {
        private readonly Engine engine = new();

        public JSLightEvaluator(List<LightCommandCode> codes)
        {
            var d = new Dictionary<string, string?>();
            codes.ForEach(c => d[c.id.ToString()] = c.code);
            engine.SetValue("d", new JsonParser(engine).Parse(System.Text.Json.JsonSerializer.Serialize(d)));
        }

        /// <summary>
        /// true gives 'K', false 'G', another value the first character of its text; an empty or
        /// failing judgement gives '?'.
        /// </summary>
        public char Evaluate(string? judgement)
        {
            if (string.IsNullOrEmpty(judgement)) return '?';
            try
            {
                var value = engine.Evaluate(judgement);
                if (value.IsBoolean()) return value.AsBoolean() ? 'K' : 'G';
                var text = value.ToString();
                return text.Length > 0 ? text[0] : '?';
            }
            catch (Exception e)
            {
                Logger.Error(this, e);
                return '?';
            }
        }
    }
}
