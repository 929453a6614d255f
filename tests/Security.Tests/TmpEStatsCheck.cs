using System; using System.Linq; using System.Collections; using System.Collections.Specialized; using System.Configuration; using System.Reflection; using System.IO; using System.Web.Configuration;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common; using Xunit;
namespace Security.Tests { public class TmpEStatsCheck { [Fact] public void Run() {
  var sb = new System.Text.StringBuilder();
  sb.AppendLine("start [" + WebConfigurationManager.AppSettings["SOLVERENDebugMode"] + "]");
  var confs = (Hashtable)typeof(WebConfigurationManager).GetField("configurations", BindingFlags.Static|BindingFlags.NonPublic).GetValue(null);
  foreach (DictionaryEntry e in confs) sb.AppendLine("conf " + e.Key + " " + ((Configuration)e.Value).FilePath);
  var old = typeof(WebConfigurationManager).GetField("oldConfig", BindingFlags.Static|BindingFlags.NonPublic).GetValue(null);
  foreach (var f in old.GetType().GetFields(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)) sb.AppendLine("old " + f.Name + " " + f.FieldType + " " + f.GetValue(old));
  File.WriteAllText("/tmp/w003/out.txt", sb.ToString()); Assert.True(false);
} } }
