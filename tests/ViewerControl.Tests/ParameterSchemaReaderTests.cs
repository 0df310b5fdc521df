/*
 * Checks ParameterSchemaReader.Read against small JSON schemas. It pins which string and integer
 * properties become ParameterField values, with what titles, choices, ranges and defaults, and
 * which shapes throw InvalidDataException. Schema turns each single-quoted text into a dictionary,
 * and Refused wraps the throw check so each bad case is one line. The limits fixed here are that
 * 12 properties are read while 13 are refused, and that 257 choices on one field are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ViewerControl.Core;
using Xunit;

namespace ViewerControl.Tests
{
    public class ParameterSchemaReaderTests
    {
        // Schemas are written with single quotes for readability and parsed as a connector's JSON is.
        static Dictionary<string, object> Schema(string json)
        {
            // Replacing every single quote means no schema written here can hold an apostrophe
            // inside a value. DeserializeObject gives Dictionary<string, object> for objects and
            // object[] for arrays, which are the shapes Read receives.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json.Replace('\'', '"'));
        }

        static void Refused(string json)
        {
            // Assert.Throws accepts only that exact exception type, so a parse failure or any
            // other exception fails the check instead of passing it.
            Assert.Throws<InvalidDataException>(() => ParameterSchemaReader.Read(Schema(json)));
        }

        [Fact]
        public void ReadsChoiceAndIntegerFieldsWithTheirDefaults()
        {
            // Five fields cover the cases: a required choice whose labels and descriptions are
            // given for only some values, an optional choice with a default, a range above zero, a
            // range below zero, and a range with a step and a default.
            var fields = ParameterSchemaReader.Read(Schema(@"{'type':'object','required':['mode'],'properties':{
                'mode':{'type':'string','title':'Mode','enum':['slow','fast'],'x-enum-labels':{'fast':'Fast!'},'x-enum-descriptions':{'slow':'Takes time'}},
                'level':{'type':'string','enum':['a','b'],'default':'b'},
                'count':{'type':'integer','minimum':5,'maximum':10},
                'drop':{'type':'integer','minimum':-10,'maximum':-3},
                'step':{'type':'integer','minimum':0,'maximum':100,'default':20,'multipleOf':10}}}")).ToDictionary(f => f.Name);
            ParameterField mode = fields["mode"], level = fields["level"], count = fields["count"], drop = fields["drop"], step = fields["step"];
            Assert.True(mode.Required);
            Assert.Equal("Mode", mode.Title);
            // Choices keep enum order. A missing label falls back to the value, and a missing
            // description leaves nothing after the last bar: slow gets Takes time, while fast gets
            // label Fast! and no description.
            Assert.Equal(new[] { "slow|slow|Takes time", "fast|Fast!|" }, mode.Choices.Select(c => c.Value + "|" + c.Label + "|" + c.Description));
            // With no default given, the first enum value, slow, is the default choice.
            Assert.Equal("slow", mode.DefaultChoice);
            Assert.False(level.Required);
            // With no title, the property name is used as the title.
            Assert.Equal("level", level.Title);
            Assert.Equal("b", level.DefaultChoice);
            // Without a default, 0 is clamped into the range; the step defaults to 1.
            Assert.Equal(new[] { 5, 10, 5, 1 }, new[] { count.Minimum, count.Maximum, count.DefaultInteger, count.MultipleOf });
            Assert.Empty(count.Choices);
            // For the range -10..-3, the derived 0 is clamped to the maximum, giving -3.
            Assert.Equal(-3, drop.DefaultInteger);
            Assert.Equal(new[] { 0, 100, 20, 10 }, new[] { step.Minimum, step.Maximum, step.DefaultInteger, step.MultipleOf });
            // An object with no properties reads as an empty list, not as an error.
            Assert.Empty(ParameterSchemaReader.Read(Schema("{'type':'object'}")));
        }

        [Fact]
        public void RefusesASchemaThatIsNotASimpleObject()
        {
            // A null schema is refused rather than read as having no fields.
            Assert.Throws<InvalidDataException>(() => ParameterSchemaReader.Read(null));
            Refused("{'type':'array'}");
            // Taken together: properties must be an object; required must be an array of strings
            // naming existing properties; each property must be an object typed string or integer;
            // and a title, when given, must be a string.
            Refused("{'type':'object','properties':[]}");
            Refused("{'type':'object','required':'mode','properties':{'mode':{'type':'integer'}}}");
            Refused("{'type':'object','required':[1],'properties':{'mode':{'type':'integer'}}}");
            Refused("{'type':'object','required':['mode']}");
            Refused("{'type':'object','properties':{'mode':'integer'}}");
            Refused("{'type':'object','properties':{'mode':{'title':'Mode'}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'boolean'}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'integer','title':7}}}");
            // Builds f0 through f11; those twelve are read, and adding f12 makes thirteen, which
            // is refused.
            string twelve = string.Join(",", Enumerable.Range(0, 12).Select(i => "'f" + i + "':{'type':'integer'}"));
            Assert.Equal(12, ParameterSchemaReader.Read(Schema("{'type':'object','properties':{" + twelve + "}}")).Count);
            Refused("{'type':'object','properties':{" + twelve + ",'f12':{'type':'integer'}}}");
        }

        [Fact]
        public void RefusesBadChoices()
        {
            // A string field needs a non-empty enum of distinct, non-blank strings, and a given
            // default must be one of them. Label values must be strings, and x-enum-descriptions
            // must be an object.
            Refused("{'type':'object','properties':{'mode':{'type':'string'}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':[]}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':['a','a']}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':['a',' ']}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':['a',1]}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':['a'],'default':'b'}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':['a'],'x-enum-labels':{'a':1}}}}");
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':['a'],'x-enum-descriptions':['a']}}}");
            // c0 through c256 makes 257 choices, which is refused.
            string many = string.Join(",", Enumerable.Range(0, 257).Select(i => "'c" + i + "'"));
            Refused("{'type':'object','properties':{'mode':{'type':'string','enum':[" + many + "]}}}");
        }

        [Fact]
        public void RefusesBadIntegerRanges()
        {
            // Each of these is refused: a minimum above the maximum, a non-integer bound, a string
            // default, a zero step, and a default of 5 that is not a multiple of the step 2.
            Refused("{'type':'object','properties':{'n':{'type':'integer','minimum':10,'maximum':5}}}");
            Refused("{'type':'object','properties':{'n':{'type':'integer','minimum':1.5}}}");
            Refused("{'type':'object','properties':{'n':{'type':'integer','default':'3'}}}");
            Refused("{'type':'object','properties':{'n':{'type':'integer','multipleOf':0}}}");
            Refused("{'type':'object','properties':{'n':{'type':'integer','default':5,'multipleOf':2}}}");
            // The derived default must also fit the step: 0 clamped to 3..9 is 3, not a multiple of 2.
            Refused("{'type':'object','properties':{'n':{'type':'integer','minimum':3,'maximum':9,'multipleOf':2}}}");
            // The default must also lie in the range: 11 is past the maximum of 10.
            Refused("{'type':'object','properties':{'n':{'type':'integer','minimum':0,'maximum':10,'default':11}}}");
        }
    }
}
