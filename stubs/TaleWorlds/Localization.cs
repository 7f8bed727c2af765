// Stands in for the game: TaleWorlds.Localization, only the members the CustomTroop mod calls.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TaleWorlds.Localization
{
    /// <summary>
    /// Drops the {=id} markers and fills {name} variables from its own values, then from
    /// MBTextManager; a variable with no value stays as written.
    /// </summary>
    public class TextObject
    {
        private readonly string _value;
        private readonly Dictionary<string, object> _attributes;

        public TextObject(string value = "", Dictionary<string, object> attributes = null)
        {
            _value = value ?? "";
            _attributes = attributes ?? new Dictionary<string, object>();
        }

        public TextObject SetTextVariable(string tag, TextObject variable) => Set(tag, variable);

        public TextObject SetTextVariable(string tag, string variable) => Set(tag, variable);

        public TextObject SetTextVariable(string tag, int variable) => Set(tag, variable);

        private TextObject Set(string tag, object variable)
        {
            _attributes[tag] = variable;
            return this;
        }

        public override string ToString()
        {
            string text = Regex.Replace(_value, @"\{=[^}]*\}", "");
            return Regex.Replace(text, @"\{([A-Za-z0-9_.]+)\}", m =>
                _attributes.TryGetValue(m.Groups[1].Value, out object v) || MBTextManager.Variables.TryGetValue(m.Groups[1].Value, out v) ? v?.ToString() : m.Value);
        }
    }

    public static class MBTextManager
    {
        internal static readonly Dictionary<string, object> Variables = new Dictionary<string, object>();

        public static void SetTextVariable(string variableName, string content) => Variables[variableName] = content;
    }
}
