/*
 * Runs the script's main on small data sets, then checks the messages it prints and the rows left
 * behind, in the Table;Company;Field=Value form the data file uses. Each test goes through run,
 * which replaces every row in Common.rows and captures Console output. Because the tests share
 * this static state, parallel runs are switched off, and the extension test clears its static
 * handlers in finally.
 */
using System;
using System.IO;
using System.Linq;
using Dynamics.AX.Application;
using Microsoft.Dynamics.Ax.Xpp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class DuplicateFixTests
	{
		/// <summary>
		/// Global.info writes each pushed prefix and a tab ahead of the text, so every expected
		/// message starts with this.
		/// </summary>
		private const string Prefix = "Running custom script: LACCustomScript_LACTestFlowDuplicateFix\t";

		// Fills the database as the start does, calls main as the host does and gives the messages.
		private static string[] run(params string[] rows)
		{
			Database.Load(rows);
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// info writes to Console, so output is captured here. The old writer is restored in
			// finally even if main throws, so later tests don't write into this buffer.
			Console.SetOut(output);
			try
			{
				LACCustomScript_LACTestFlowDuplicateFix.main(new Args());
			}
			finally
			{
				Console.SetOut(console);
			}
			// RemoveEmptyEntries drops the empty piece after the final newline.
			return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void EmptyCopyIsRemovedAndTheOnlyCopyInUseKeepsItsId()
		{
			// F1 exists in companies a and b, but only a has an item that refers to it.
			string[] messages = run("LACTestFlow;a;Id=F1", "LACTestFlow;b;Id=F1", "LACTestFlowItem;a;FlowId=F1");

			Assert.Equal(new[] { Prefix + "Empty flow removed. Flow ID: F1, Company: b", Prefix + "Done" }, messages);
			Assert.Equal(new[] { "LACTestFlow;a;Id=F1", "LACTestFlowItem;a;FlowId=F1" }, Database.Lines());
		}

		[Fact]
		public void CopiesInUseAreRenamedWithTheRowsThatReferToThem()
		{
			string[] messages = run(
				"LACTestFlow;a;Id=F1", "LACTestFlow;b;Id=F1", "LACTestFlowItem;a;FlowId=F1", "LACTestFlowItem;b;FlowId=F1",
				"LACTestFlowExecution;b;FlowId=F1", "LACTestExecution;b;FlowId=F1", "LACTestPlanLine;b;TestFlowId=F1;Type=1");

			Assert.Equal(new[]
			{
				Prefix + "Duplicating flow renamed. Original Flow ID: F1, New flow Id: F1_a, Company: a",
				Prefix + "Duplicating flow renamed. Original Flow ID: F1, New flow Id: F1_b, Company: b",
				Prefix + "Done"
			}, messages);
			// Each copy in use gets its Id plus an underscore and its company. Every referring row
			// in that company follows, including the plan line of type 1.
			Assert.Equal(new[]
			{
				"LACTestFlow;a;Id=F1_a", "LACTestFlow;b;Id=F1_b", "LACTestFlowItem;a;FlowId=F1_a", "LACTestFlowItem;b;FlowId=F1_b",
				"LACTestFlowExecution;b;FlowId=F1_b", "LACTestExecution;b;FlowId=F1_b", "LACTestPlanLine;b;TestFlowId=F1_b;Type=1"
			}, Database.Lines());
		}

		[Fact]
		public void ExtensionsRunAroundTheOriginalBody()
		{
			var extensions = LACCustomScript_LACTestFlowDuplicateFix.LACCustomScript_LACTestFlowDuplicateFixCoCHelper.mainList;
			Args replaced = new Args();
			object argsAfter = null;
			string[] messages = null;
			extensions.Add(args =>
			{
				Console.WriteLine("extension");
				LACCustomScript_LACTestFlowDuplicateFix.LACCustomScript_LACTestFlowDuplicateFixCoCHelper.callNextMain(null, args);
			});
			// The pre handler swaps in another Args and the post handler reads _args back, so
			// Assert.Same shows that the post handler sees the swapped value.
			LACCustomScript_LACTestFlowDuplicateFix.mainPreHandler = prePost => prePost.setArg("_args", replaced);
			LACCustomScript_LACTestFlowDuplicateFix.mainPostHandler = prePost => argsAfter = prePost.getArg("_args");
			try
			{
				messages = run();
			}
			finally
			{
				extensions.Clear();
				LACCustomScript_LACTestFlowDuplicateFix.mainPreHandler = null;
				LACCustomScript_LACTestFlowDuplicateFix.mainPostHandler = null;
			}

			Assert.Equal(new[] { "extension", Prefix + "Done" }, messages);
			Assert.Same(replaced, argsAfter);
			Assert.Null(LACCustomScript_LACTestFlowDuplicateFix.getMainChainState());
		}

		[Fact]
		public void CopiesInCompanyDatAreNotExamined()
		{
			// dat is Common.company's starting value. F1 and F2 each have a copy there, yet only
			// Done is printed and all seven rows remain.
			string[] messages = run("LACTestFlow;dat;Id=F1", "LACTestFlow;a;Id=F1", "LACTestFlowItem;a;FlowId=F1", "LACTestFlow;dat;Id=F2", "LACTestFlow;b;Id=F2", "LACTestFlowItem;dat;FlowId=F2", "LACTestFlowItem;b;FlowId=F2");

			Assert.Equal(new[] { Prefix + "Done" }, messages);
			Assert.Equal(7, Database.Lines().Count());
		}

		[Fact]
		public void NewIdMovesPastTakenIdsAndIsCutToTwentyCharacters()
		{
			// F1_a is already taken in company c, so a's copy moves on to F1_a1.
			// ABCDEFGHIJKLMNOPQR has 18 characters, so adding _bb makes 21, which is cut to 20:
			// ABCDEFGHIJKLMNOPQR_b.
			run("LACTestFlow;c;Id=F1_a", "LACTestFlow;a;Id=F1", "LACTestFlow;b;Id=F1", "LACTestFlowItem;a;FlowId=F1", "LACTestFlowItem;b;FlowId=F1",
				"LACTestFlow;a;Id=ABCDEFGHIJKLMNOPQR", "LACTestFlow;bb;Id=ABCDEFGHIJKLMNOPQR", "LACTestFlowItem;a;FlowId=ABCDEFGHIJKLMNOPQR", "LACTestFlowItem;bb;FlowId=ABCDEFGHIJKLMNOPQR");

			Assert.Equal(new[] { "F1_a", "F1_a1", "F1_b", "ABCDEFGHIJKLMNOPQR_a", "ABCDEFGHIJKLMNOPQR_b" }, Database.Lines().Where(l => l.StartsWith("LACTestFlow;")).Select(l => l.Split("Id=")[1]));
		}

		[Fact]
		public void RenameLeavesOtherPlanLineTypesAndOtherCompaniesAlone()
		{
			run("LACTestFlow;a;Id=F1", "LACTestFlow;b;Id=F1", "LACTestFlowItem;a;FlowId=F1", "LACTestFlowItem;b;FlowId=F1",
				"LACTestPlanLine;a;TestFlowId=F1;Type=0", "LACTestExecution;c;FlowId=F1", "LACTestPlanLine;c;TestFlowId=F1;Type=1");

			// Skip(4) passes over the flow and item rows. The type 0 plan line and the rows of
			// company c, which has no flow copy, keep F1.
			Assert.Equal(new[] { "LACTestPlanLine;a;TestFlowId=F1;Type=0", "LACTestExecution;c;FlowId=F1", "LACTestPlanLine;c;TestFlowId=F1;Type=1" }, Database.Lines().Skip(4));
		}
	}
}
