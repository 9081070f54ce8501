// Stand-in for the game's API, not the game: tree attributes and read-only JSON over a block's attributes.
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    /// <summary>An int or bool value in a tree.</summary>
    public class ScalarAttribute : IAttribute
    {
        private readonly object _value;

        /// <summary>
        /// One class holds ints and bools alike, where the game stores them as IntAttribute and
        /// BoolAttribute. A type check against the game's attribute classes would not match one of
        /// these.
        /// </summary>
        public ScalarAttribute(object value) { _value = value; }

        public object GetValue() => _value;
        public IAttribute Clone() => this;
    }

    public class ItemstackAttribute : IAttribute
    {
        private readonly ItemStack _stack;

        public ItemstackAttribute(ItemStack stack) { _stack = stack; }

        public object GetValue() => _stack;
        public IAttribute Clone() => new ItemstackAttribute(_stack?.Clone());
    }

    public interface ITreeAttribute : IAttribute
    {
        IAttribute this[string key] { get; set; }
        void SetInt(string key, int value);
        int GetInt(string key, int defaultValue = 0);
        void SetBool(string key, bool value);
        bool GetBool(string key, bool defaultValue = false);
        string GetString(string key, string defaultValue = null);
    }

    public class TreeAttribute : ITreeAttribute
    {
        private readonly Dictionary<string, IAttribute> _values = new();

        public IAttribute this[string key]
        {
            get => _values.GetValueOrDefault(key);
            set => _values[key] = value;
        }

        public void SetInt(string key, int value) => this[key] = new ScalarAttribute(value);
        public int GetInt(string key, int defaultValue = 0) => this[key]?.GetValue() is int v ? v : defaultValue;
        public void SetBool(string key, bool value) => this[key] = new ScalarAttribute(value);
        public bool GetBool(string key, bool defaultValue = false) => this[key]?.GetValue() is bool v ? v : defaultValue;
        public string GetString(string key, string defaultValue = null) => this[key]?.GetValue() as string ?? defaultValue;

        public object GetValue() => _values;

        public IAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var (key, value) in _values) copy[key] = value.Clone();
            return copy;
        }
    }

    public class JsonObject
    {
        private readonly JsonNode _token;

        public JsonObject(JsonNode token) { _token = token; }

        /// <summary>Never null: a missing key gives an object over nothing, whose As* give their defaults.</summary>
        public JsonObject this[string key] => new JsonObject((_token as System.Text.Json.Nodes.JsonObject)?[key]);

        public string AsString(string defaultValue = null) => _token is JsonValue v && v.TryGetValue(out string s) ? s : defaultValue;
        public int AsInt(int defaultValue = 0) => _token is JsonValue v && v.TryGetValue(out int i) ? i : defaultValue;
        public bool AsBool(bool defaultValue = false) => _token is JsonValue v && v.TryGetValue(out bool b) ? b : defaultValue;
    }
}
