/*
 * Validates a parameter schema held as nested dictionaries and turns each property into a
 * ParameterField for a simple editor. Only string properties with an enum and integer properties
 * are accepted, at most twelve in all. Any other shape, type or inconsistent default raises
 * InvalidDataException. String fields get a read-only list of choices with labels and descriptions
 * from optional extension maps, and integer fields get a range, step and default. The private
 * helpers read optional keys, return a fallback when a key is absent and reject values of the
 * wrong runtime type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ViewerControl.Core {
    public sealed class ParameterChoice {
        public string Value { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Returns the label, which falls back to the value when the schema gives no label.
        /// </summary>
        public override string ToString() { return Label; }
    }

    public sealed class ParameterField {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// Always a read-only list; it is empty for integer fields.
        /// </summary>
        public IList<ParameterChoice> Choices { get; set; }
        /// <summary>
        /// Set only for string fields, and always one of the Choices values.
        /// </summary>
        public string DefaultChoice { get; set; }
        /// <summary>
        /// Minimum through MultipleOf are set only for integer fields and stay zero for string
        /// fields.
        /// </summary>
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int DefaultInteger { get; set; }
        public int MultipleOf { get; set; }
    }

    public static class ParameterSchemaReader {
        public static IList<ParameterField> Read(Dictionary<string, object> schema) {
            object raw;
            // object.Equals compares the boxed value with the string, so a missing or non-string
            // type also fails.
            if (schema == null || !schema.TryGetValue("type", out raw) || !object.Equals(raw, "object"))
                throw new InvalidDataException("This effect does not provide an object parameter schema.");
            var properties = new Dictionary<string, object>();
            // A schema without properties yields an empty field list unless required names
            // something.
            if (schema.TryGetValue("properties", out raw)) {
                properties = raw as Dictionary<string, object>;
                if (properties == null) throw new InvalidDataException("Invalid parameter properties.");
            }
            var required = new HashSet<string>();
            if (schema.TryGetValue("required", out raw)) {
                // required must be a list whose items are all strings; duplicate names collapse in
                // the set.
                var values = raw as IList == null ? null : ((IList)raw).Cast<object>().ToArray();
                if (values == null || values.Any(x => !(x is string))) throw new InvalidDataException("Invalid required parameter list.");
                foreach (string value in values) required.Add(value);
            }
            // Every required name must also be a declared property.
            if (required.Any(x => !properties.ContainsKey(x))) throw new InvalidDataException("Required parameter is missing from the schema.");
            if (properties.Count > 12) throw new InvalidDataException("This simple editor supports at most twelve parameters.");
            var result = new List<ParameterField>();
            // Fields come out in the enumeration order of the properties dictionary.
            foreach (var pair in properties) {
                var schemaValue = pair.Value as Dictionary<string, object>;
                if (schemaValue == null) throw new InvalidDataException("Invalid field schema: " + pair.Key);
                string type = Text(schemaValue, "type", null);
                var field = new ParameterField { Name = pair.Key, Title = Text(schemaValue, "title", pair.Key), Type = type, Required = required.Contains(pair.Key), Choices = new List<ParameterChoice>().AsReadOnly() };
                if (type == "string") {
                    object enumeration;
                    if (!schemaValue.TryGetValue("enum", out enumeration) || !(enumeration is IList)) throw new InvalidDataException("String parameters require an enum: " + field.Title);
                    var values = ((IList)enumeration).Cast<object>().ToArray();
                    // Allows 1 to 256 choices, each a non-blank string, with no two equal under
                    // ordinal comparison.
                    if (values.Length == 0 || values.Length > 256 || values.Any(x => !(x is string) || string.IsNullOrWhiteSpace((string)x)) || values.Cast<string>().Distinct().Count() != values.Length)
                        throw new InvalidDataException("Invalid choices: " + field.Title);
                    // Both maps are keyed by choice value, and keys matching no choice are
                    // ignored. A missing label falls back to the value, and a missing description
                    // to an empty string.
                    var labels = OptionalMap(schemaValue, "x-enum-labels");
                    var descriptions = OptionalMap(schemaValue, "x-enum-descriptions");
                    field.Choices = values.Cast<string>().Select(x => new ParameterChoice { Value = x, Label = Text(labels, x, x), Description = Text(descriptions, x, "") }).ToList().AsReadOnly();
                    // Without an explicit default the first choice is used.
                    field.DefaultChoice = Text(schemaValue, "default", (string)values[0]);
                    if (!field.Choices.Any(x => x.Value == field.DefaultChoice)) throw new InvalidDataException("Default is not an allowed choice: " + field.Title);
                } else if (type == "integer") {
                    field.Minimum = Integer(schemaValue, "minimum", int.MinValue); field.Maximum = Integer(schemaValue, "maximum", int.MaxValue);
                    if (field.Minimum > field.Maximum) throw new InvalidDataException("Invalid integer range: " + field.Title);
                    // With no default given, zero is clamped into the range: minimum 5 and maximum
                    // 10 give Min(10, 0) = 0, then Max(5, 0) = 5.
                    field.DefaultInteger = Integer(schemaValue, "default", Math.Max(field.Minimum, Math.Min(field.Maximum, 0)));
                    field.MultipleOf = Integer(schemaValue, "multipleOf", 1);
                    // The default must be a multiple of the step; with the range above, multipleOf
                    // 2 and no explicit default, 5 % 2 = 1 and the schema is rejected.
                    if (field.MultipleOf < 1 || field.DefaultInteger % field.MultipleOf != 0) throw new InvalidDataException("Invalid integer increment: " + field.Title);
                    if (field.DefaultInteger < field.Minimum || field.DefaultInteger > field.Maximum) throw new InvalidDataException("Default is outside the integer range: " + field.Title);
                } else throw new InvalidDataException("Unsupported parameter type: " + (type ?? "missing") + " (" + field.Title + ").");
                result.Add(field);
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// An absent map acts as empty; a present one must be a dictionary whose values are all
        /// strings.
        /// </summary>
        private static Dictionary<string, object> OptionalMap(Dictionary<string, object> schema, string key) {
            object raw;
            if (!schema.TryGetValue(key, out raw)) return new Dictionary<string, object>();
            var map = raw as Dictionary<string, object>;
            if (map == null || map.Values.Any(x => !(x is string))) throw new InvalidDataException("Invalid " + key + " metadata.");
            return map;
        }
        private static string Text(Dictionary<string, object> schema, string key, string fallback) {
            object raw; if (!schema.TryGetValue(key, out raw)) return fallback;
            if (!(raw is string)) throw new InvalidDataException("Invalid string metadata: " + key);
            return (string)raw;
        }
        /// <summary>
        /// Only a boxed int is accepted, so any other numeric type under the key is rejected.
        /// </summary>
        private static int Integer(Dictionary<string, object> schema, string key, int fallback) {
            object raw; if (!schema.TryGetValue(key, out raw)) return fallback;
            if (!(raw is int)) throw new InvalidDataException("Invalid integer metadata: " + key);
            return (int)raw;
        }
    }
}
