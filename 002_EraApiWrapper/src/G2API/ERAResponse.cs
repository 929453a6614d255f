/*
 * Holds the text of one ServerApi reply and parses it once into a JSON token that all lookups
 * share. Text that does not parse leaves the token null, so every JSON lookup finds nothing, while
 * Contains and ToString still use the raw text. Error reads the top-level Error element,
 * FindPropertyValue searches by name, and the boolean checks scan every token at any depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        // reply of a ServerApi request: {"<response name>": {...}} or {"Error": {"message": "...", "type": "..."}}
        public class ERAResponse
        {
            private string text;
            private JToken json;

            internal ERAResponse(string reply)
            {
                // A null reply (no native pointer) becomes empty text; empty or malformed text
                // that fails to parse leaves json null.
                text = reply ?? "";
                try
                {
                    json = JToken.Parse(text);
                }
                catch (JsonReaderException)
                {
                    json = null;
                }
            }

            // message of an error reply, null otherwise
            internal string Error
            {
                get
                {
                    JToken error = json != null && json.Type == JTokenType.Object ? json["Error"] : null;
                    if (error == null)
                        return null;
                    // Example: {"Error":{"message":"denied"}} gives denied; {"Error":"bad"} gives
                    // bad through the string token's ToString.
                    return error.Type == JTokenType.Object && error["message"] != null ? error["message"].ToString() : error.ToString();
                }
            }

            // value of the first property called name (depth first); innermost: steps into {"name": {"name": value}}
            // never null: "" when the reply has no such property
            public JToken FindPropertyValue(string name, bool innermost = false)
            {
                List<JToken> matches = new List<JToken>();
                if (json != null)
                    FindTokens(json, name, matches);
                if (matches.Count == 0)
                    return new JValue("");

                JToken value = matches[0];
                // Example: name "uuid" on {"uuid":{"uuid":"abc"}} first matches the outer object,
                // then steps into it and gives "abc".
                while (innermost && value.Type == JTokenType.Object && value[name] != null)
                    value = value[name];
                return value;
            }

            public bool ContainsTrue()
            {
                return containsBoolean(true);
            }

            public bool ContainsFalse()
            {
                return containsBoolean(false);
            }

            public bool Contains(string value)
            {
                // A plain substring test on the raw reply text, so it also matches inside property
                // names and other values.
                return text.Contains(value);
            }

            private bool containsBoolean(bool value)
            {
                if (json == null)
                    return false;
                IEnumerable<JToken> tokens = json is JContainer ? ((JContainer)json).DescendantsAndSelf() : new[] { json };
                return tokens.Any(t => t.Type == JTokenType.Boolean && (bool)t == value);
            }

            public override string ToString()
            {
                return text;
            }
        }
    }
}
