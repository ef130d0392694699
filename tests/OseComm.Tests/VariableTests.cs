using System.Linq;
using System.Text.Json;
using Xunit;
using static Mivanix.OseComm;

namespace Mivanix.Tests
{
	// Set and get terminal variables through OseComm against the stand-in terminal.
	[Collection("Terminal")]
	public class VariableTests
	{
		[Fact]
		public void SetVariable()
		{
			using var session = new TerminalSession();
			Assert.True(session.Comm.AddSetVariable("COLOR", "blue"));
			session.Run();
			Assert.Equal("Setting variable: COLOR=blue.", session.First(1400).Information);
			Assert.Contains((short)1410, session.Codes);
			Assert.Equal("blue", session.Terminal.Variables["COLOR"]);
		}

		[Fact]
		public void GetVariablesAsPlainTextAndAsJsonWithTheId()
		{
			using var session = new TerminalSession();
			session.Terminal.Variables["A1"] = "x";
			session.Terminal.Variables["A2"] = "y";
			session.Terminal.Variables["B"] = "z";
			Assert.True(session.Comm.AddGetVariables("A*", false, VariableDataFormat.PlainText));
			// True adds the terminal id as its own "id" entry ahead of the variables. JSON puts
			// "id" before "variables".
			Assert.True(session.Comm.AddGetVariables("A?", true, VariableDataFormat.JSON));
			session.Run();
			string id = session.Terminal.Id.ToString();
			Assert.Equal(new[] { "A1=x.", "A2=y.", "id=" + id + ".", "A1=x.", "A2=y." },
				session.Statuses.Where(s => s.Status == 1440).Select(s => s.Information.Substring("Received variable: ".Length)));
			string[] outputs = session.Statuses.Where(s => s.Status == 1450).Select(s => s.Param1).ToArray();
			// Plain text gives one key=value line per variable.
			Assert.Equal("A1=x\nA2=y\n", outputs[0]);
			using JsonDocument json = JsonDocument.Parse(outputs[1]);
			Assert.Equal(new[] { "id", "variables" }, json.RootElement.EnumerateObject().Select(p => p.Name));
			Assert.Equal(id, json.RootElement.GetProperty("id").GetString());
			Assert.Equal(new[] { "A1=x", "A2=y" }, json.RootElement.GetProperty("variables").EnumerateObject().Select(p => p.Name + "=" + p.Value.GetString()));
		}

		[Fact]
		public void GetVariablesWithoutAMatchStopsTheSession()
		{
			using var session = new TerminalSession();
			session.Terminal.Variables["A1"] = "x";
			session.Comm.AddGetVariables("B*", false, VariableDataFormat.PlainText);
			session.Run(until: -1);
			Assert.Equal(new short[] { 1420, -1 }, session.Codes.Where(c => c == 1420 || c == -1).Take(2));
			Assert.DoesNotContain((short)1450, session.Codes);
			Assert.DoesNotContain((short)1210, session.Codes);
		}

		[Fact]
		public void VariablesNeedProtocolVersion102()
		{
			using var session = new TerminalSession();
			// Protocol 1.01 is below the 1.02 that variables need, so both tasks report 230 and
			// nothing is set.
			session.Terminal.VersionMinor = 1;
			session.Comm.AddSetVariable("COLOR", "blue");
			session.Comm.AddGetVariables("*", false, VariableDataFormat.PlainText);
			session.Run();
			Assert.Equal(new[] { "1.02", "1.02" }, session.Statuses.Where(s => s.Status == 230).Select(s => s.Param1));
			Assert.Empty(session.Terminal.Variables);
		}
	}
}
