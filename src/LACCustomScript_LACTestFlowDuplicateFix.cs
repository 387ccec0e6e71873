/*
 * Finds flow Ids that are shared by more than one LACTestFlow row across companies, deletes the
 * copies that have no LACTestFlowItem rows, and gives the copies that do have items a new unique
 * Id. The scan builds three collections first: a delete set and a rename set, both keyed by
 * [company, Id] containers, and a map counting how many copies with items each Id has. The delete
 * pass runs before the rename pass. The rename pass also updates the matching flow-Id fields in
 * the item, flow execution, test execution and plan line tables. The public entry, main, sends the
 * call through any registered chain-of-command delegates before the script body in mainOriginal
 * runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.Dynamics.Ax.Xpp;

namespace Dynamics.AX.Application
{
	/// <summary>
	/// Runs as a standalone script class; all its work is static, and the instance members only
	/// support per-object counters and debugger views.
	/// </summary>
	[Microsoft.Dynamics.Ax.Xpp.CompilerTypeAttribute(Microsoft.Dynamics.Ax.Xpp.CompilerElementType.Class)]
	public class LACCustomScript_LACTestFlowDuplicateFix : XppObjectBase
	{
		/// <summary>
		/// Runtime class Id, filled once by the static constructor and returned by handle.
		/// </summary>
		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		public static readonly int __k_LACCustomScript_LACTestFlowDuplicateFixId;
		/// <summary>
		/// Optional event hooks; the pre handler may replace the Args passed to the script body,
		/// and the post handler runs only after the body finishes without throwing.
		/// </summary>
		public static XppPrePostDelegate mainPreHandler;
		public static XppPrePostDelegate mainPostHandler;
		/// <summary>
		/// Per-instance stacks keyed by identifier, created lazily by getIndexCounter.
		/// </summary>
		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private Dictionary<string, Stack<int>> indexCounters;
		[global::System.Diagnostics.DebuggerHidden]
		public LACCustomScript_LACTestFlowDuplicateFix()
		{
		}

		/// <summary>
		/// Registers the type with the runtime and caches its class Id; any failure is rethrown as
		/// an ApplicationException so the type cannot be used without an Id.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCode("xppc", "7.0.0.0")]
		static LACCustomScript_LACTestFlowDuplicateFix()
		{
			try
			{
				global::Microsoft.Dynamics.Ax.Xpp.ReflectionCallHelper.InitializeXppType("LACCustomScript_LACTestFlowDuplicateFix");
				__k_LACCustomScript_LACTestFlowDuplicateFixId = Microsoft.Dynamics.Ax.Xpp.PredefinedFunctions.ClassName2Id(@"LACCustomScript_LACTestFlowDuplicateFix");
			}
			catch (global::System.Exception E_Exception)
			{
				throw new global::System.ApplicationException("InvalidObjectIDAssignment: No ID could be assigned by runtime", E_Exception);
			}
		}

		public override int handle()
		{
			return __k_LACCustomScript_LACTestFlowDuplicateFixId;
		}

		/// <summary>
		/// Entry point: with no extension delegates registered it calls mainOriginal directly;
		/// otherwise it walks the delegate chain through callNextMain, which ends in mainOriginal.
		/// </summary>
		[global::System.Diagnostics.DebuggerHidden]
		public static void main([global::System.Runtime.InteropServices.In] Args _args)
		{
			if (LACCustomScript_LACTestFlowDuplicateFixCoCHelper.mainList.Count > 0)
			{
				try
				{
					// The chain state is a session-scoped stack, so a nested or re-entrant call to
					// main pushes its own index instead of overwriting the outer one.
					if (getMainChainState() == null)
					{
						setMainChainState(new Stack<int>());
					}
					// Index 0 means the first delegate in mainList runs next.
					getMainChainState().Push(0);
					LACCustomScript_LACTestFlowDuplicateFixCoCHelper.callNextMain(null, _args);
				}
				finally
				{
					// Pops in finally so that an exception in a delegate cannot leave a stale
					// index behind; the session slot is cleared once the outermost call returns.
					getMainChainState().Pop();
					if (getMainChainState().Count <= 0)
					{
						setMainChainState(null);
					}
				}
			}
			else
			{
				LACCustomScript_LACTestFlowDuplicateFix.mainOriginal(_args);
			}
		}

		public static void mainOriginal([global::System.Runtime.InteropServices.In] Args _args)
		{
			// The message prefix is pushed further down and released in the inner finally, so info
			// messages logged by the script carry the script name.
			SetPrefixGuard setPG = SetPrefixGuard.CreateSetPrefixGuard();
			bool scopePushed = default;
			XppPrePostArgs prePostArgs = default;
			try
			{
				scopePushed = false;
				try
				{
					Microsoft.Dynamics.AX.XppExecutionTraces.Microsoft_Dynamics_AX_XppExecutionTraces.WriteEventXppMethodEnter(@"xppSource://Source/LACCustomScript_LACTestFlowDuplicateFix\AxClass_LACCustomScript_LACTestFlowDuplicateFix.xpp", "Dynamics.AX.Application.LACCustomScript_LACTestFlowDuplicateFix::main", 133U);
					scopePushed = ManagedSessionState.EnterPublisherScope(@"class:LACCustomScript_LACTestFlowDuplicateFix.main", 109, "Lasernet");
					// XppPrePostArgs is built only when a handler exists; the post handler below
					// reuses this same object.
					if (mainPreHandler != default || mainPostHandler != default)
					{
						prePostArgs = new XppPrePostArgs(null);

						if (mainPreHandler != default)
						{
							prePostArgs.addArg(@"_args", _args);
							mainPreHandler(prePostArgs);
							// Reads the argument back because the pre handler may have swapped it.
							_args = (Args)prePostArgs.getArg(@"_args");
						}
					}

					setPG.PushPrefix("Running custom script: LACCustomScript_LACTestFlowDuplicateFix");

					LACTestFlow testFlow;
					Set deleteSet;
					Set duplicateSet;
					Map duplicateCountMap;
					string flowId;
					string companyId;
					// Local helper that builds an unused Id from the current flowId and companyId
					// locals, so those locals must be set before it is called.
					string getNewFlowId()
					{
						string newFlowId = PredefinedFunctions.GetNullString();
						int idSuffix = default;
						bool foundEmptySlotForId = default;
						idSuffix = 0;

						while (!foundEmptySlotForId)
						{
							object[] idParams = new object[3];
							idParams[0] = flowId;
							idParams[1] = companyId;
							// The first attempt has no suffix, and later attempts append 1, 2 and
							// so on. Example: flowId F1 and company c1 give F1_c1, then F1_c11,
							// then F1_c12.
							idParams[2] = idSuffix <= 0 ? @"" : Global.queryValue(idSuffix);
							// The candidate is truncated to the LACTestFlowId length, so a long
							// base Id can make several suffixes truncate to the same value and
							// keep the loop going.
							newFlowId = EdtHelper.GetEdtStringTruncated(PredefinedFunctions.strfmt(@"%1_%2%3", idParams), "LACTestFlowId");

							LACTestFlow recordOfId = new LACTestFlow();
							// Looks across all companies, so a candidate is accepted only if no
							// company has a flow with that Id.
							Common.CrossCompany(null, 1);
							((Common)recordOfId).Find(recordOfId.__tablehandle());

							FieldList idFields = new FieldList();
							idFields.Add(PredefinedFunctions.Fieldname2id(recordOfId.__tablehandle(), @"RecId"), 0);
							((Common)recordOfId).AggregationList(idFields);

							((Common)recordOfId).FirstOnly();
							PredefinedFunctions.Where(PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(recordOfId, LACTestFlow.__k_Id_ID), new valueNode(newFlowId), 18), recordOfId);
							((Common)recordOfId).EndFind();

							// A RecId of 0 means no row matched; the loop then stops, although
							// idSuffix is still incremented once more.
							if (((Common)recordOfId).RecId == 0L)
							{
								foundEmptySlotForId = true;
							}

							idSuffix++;
						}

						return newFlowId;
					}

					testFlow = new LACTestFlow();
					duplicateSet = new Set(Types.Container);
					duplicateCountMap = new Map(Types.String, Types.Integer);
					deleteSet = new Set(Types.Container);
					companyId = PredefinedFunctions.GetNullString();
					flowId = PredefinedFunctions.GetNullString();

					// Grouping query over every company: one row per Id, with RecId carrying an
					// aggregate for the group.
					Common.CrossCompany(null, 1);
					((Common)testFlow).Search(testFlow.__tablehandle());
					FieldList aggregateFields = new FieldList();
					int recIdFieldId = PredefinedFunctions.Fieldname2id(testFlow.__tablehandle(), @"RecId");
					aggregateFields.Add(recIdFieldId, 121);
					aggregateFields.Add(LACTestFlow.__k_Id_ID, 0);
					((Common)testFlow).AggregationList(aggregateFields);
					FieldList groupFields = new FieldList();
					groupFields.Add(LACTestFlow.__k_Id_ID, 1);
					((Common)testFlow).Group(groupFields);

					while (((Common)testFlow).NextRec())
					{
						// Only Id groups whose aggregated RecId exceeds 1 are checked for copies.
						if (GreaterThanHelper.GreaterThan(((Common)testFlow).RecId, 1))
						{
							int flowsWithItems = 0;
							LACTestFlow duplicateFlow = new LACTestFlow();
							Common.CrossCompany(null, 1);
							((Common)duplicateFlow).Search(duplicateFlow.__tablehandle());
							binNode sameIdNode = PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(duplicateFlow, LACTestFlow.__k_Id_ID), new valueNode(testFlow.Id), 18);
							// Fetches every flow row with this Id, across companies, with an extra
							// condition on DataAreaId against a fixed value.
							PredefinedFunctions.Where(PredefinedFunctions.newBinNode(sameIdNode, PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(duplicateFlow, PredefinedFunctions.Fieldname2id(duplicateFlow.__tablehandle(), @"DataAreaId")), new valueNode(@"dat"), 19), 13), duplicateFlow);

							while (((Common)duplicateFlow).NextRec())
							{
								// Looks for one item row with the same flow Id in the same company
								// as this copy; finding any item counts the copy as in use.
								LACTestFlowItem flowItem = new LACTestFlowItem();
								Common.CrossCompany(null, 1);
								((Common)flowItem).Find(flowItem.__tablehandle());
								FieldList itemFields = new FieldList();
								itemFields.Add(PredefinedFunctions.Fieldname2id(flowItem.__tablehandle(), @"RecId"), 0);
								((Common)flowItem).AggregationList(itemFields);
								((Common)flowItem).FirstOnly();
								binNode sameFlowNode = PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(flowItem, LACTestFlowItem.__k_FlowId_ID), new valueNode(duplicateFlow.Id), 18);
								PredefinedFunctions.Where(PredefinedFunctions.newBinNode(sameFlowNode, PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(flowItem, PredefinedFunctions.Fieldname2id(flowItem.__tablehandle(), @"DataAreaId")), new valueNode(duplicateFlow.dataAreaId), 18), 13), flowItem);
								((Common)flowItem).EndFind();

								// Copies without items go to the delete set. Copies with items go
								// to the rename set and are counted.
								if (((Common)flowItem).RecId == 0L)
								{
									object[] flowKeys = new object[2];
									// Keys are packed into the container as [company, flow Id].
									// The reads of both sets below take position 1 as the company and
									// position 2 as the Id, so both sides must keep this order.
									PredefinedFunctions.AddToContainer(PredefinedFunctions.ContainerPack(duplicateFlow.Id), 1, flowKeys);
									PredefinedFunctions.AddToContainer(PredefinedFunctions.ContainerPack(((Common)duplicateFlow).dataAreaId), 0, flowKeys);
									deleteSet.add(flowKeys);
								}
								else
								{
									flowsWithItems++;
									// The count starts again for each Id group, and the map is
									// keyed by Id alone, so the last insert holds that Id's total.
									// Example: three copies of X, two of them with items, give X =
									// 2.
									duplicateCountMap.insert(duplicateFlow.Id, flowsWithItems);
									object[] flowKeys = new object[2];
									PredefinedFunctions.AddToContainer(PredefinedFunctions.ContainerPack(duplicateFlow.Id), 1, flowKeys);
									PredefinedFunctions.AddToContainer(PredefinedFunctions.ContainerPack(((Common)duplicateFlow).dataAreaId), 0, flowKeys);
									duplicateSet.add(flowKeys);
								}
							}
						}
					}

					// The delete pass runs first; each delete uses its own transaction inside the
					// copy's company.
					if (Microsoft.Dynamics.Ax.Xpp.TrueFalseHelper.TrueFalse(deleteSet.elements()))
					{
						SetEnumerator iterator = deleteSet.getEnumerator();
						for(;;)
						{
							if (!iterator.Movenext())
							{
								break;
							}
							object rec = iterator.Current();
							object[] flowKeys = CastHelper.ObjectToContainer(rec);
							companyId = EdtHelper.GetEdtStringTruncated(CastHelper.ObjectToString(PredefinedFunctions.qpeek(flowKeys, 1)), "DataAreaId");
							flowId = EdtHelper.GetEdtStringTruncated(CastHelper.ObjectToString(PredefinedFunctions.qpeek(flowKeys, 2)), "LACTestFlowId");
							// Switches company so that the delete and its Id filter apply only to
							// that company's rows.
							using (PredefinedFunctions.changecompany(companyId))
							{
								LACTestFlow flowToDelete = new LACTestFlow();
								PredefinedFunctions.ttsbegin();
								((Common)flowToDelete).Find(flowToDelete.__tablehandle());
								PredefinedFunctions.Where(PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(flowToDelete, LACTestFlow.__k_Id_ID), new valueNode(flowId), 18), flowToDelete);
								((Common)flowToDelete).DeleteAll();
								PredefinedFunctions.ttscommit();
								object[] _params = new object[2];
								_params[0] = flowId;
								_params[1] = companyId;
								Global.info(PredefinedFunctions.strfmt(@"Empty flow removed. Flow ID: %1, Company: %2", _params));
							}
						}
					}

					if (Microsoft.Dynamics.Ax.Xpp.TrueFalseHelper.TrueFalse(duplicateSet.elements()))
					{
						SetEnumerator iterator = duplicateSet.getEnumerator();
						for(;;)
						{
							if (!iterator.Movenext())
							{
								break;
							}
							object rec = iterator.Current();
							object[] flowKeys = CastHelper.ObjectToContainer(rec);
							companyId = EdtHelper.GetEdtStringTruncated(CastHelper.ObjectToString(PredefinedFunctions.qpeek(flowKeys, 1)), "DataAreaId");
							flowId = EdtHelper.GetEdtStringTruncated(CastHelper.ObjectToString(PredefinedFunctions.qpeek(flowKeys, 2)), "LACTestFlowId");

							// A copy is renamed only when at least two copies of its Id have
							// items; a single used copy keeps its Id once the empty copies are
							// gone.
							if (TrueFalseHelper.TrueFalse(duplicateCountMap) && duplicateCountMap.exists(flowId) && GreaterThanHelper.GreaterThan(duplicateCountMap.lookup(flowId), 1))
							{
								using (PredefinedFunctions.changecompany(companyId))
								{
									// Must run after flowId and companyId are assigned above,
									// because the helper reads them as the base of the new Id.
									string newFlowId = EdtHelper.GetEdtStringTruncated(getNewFlowId(), "LACTestFlowId");
									// One transaction covers all five table updates, so the flow
									// and its dependent rows are either all renamed or none are.
									PredefinedFunctions.ttsbegin();

									LACTestFlow flowToUpdate = new LACTestFlow();
									flowToUpdate.UpdateStart();
									// Each update block sets the flow Id field to newFlowId on
									// every row in the current company whose field equals the old
									// flowId.
									PredefinedFunctions.Where(new valueNode(newFlowId), flowToUpdate);

									flowToUpdate.UpdateField(LACTestFlow.__k_Id_ID);
									PredefinedFunctions.Where(PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(flowToUpdate, LACTestFlow.__k_Id_ID), new valueNode(flowId), 18), flowToUpdate);
									((Common)flowToUpdate).UpdateAll();

									LACTestFlowItem flowItemToUpdate = new LACTestFlowItem();
									flowItemToUpdate.UpdateStart();
									PredefinedFunctions.Where(new valueNode(newFlowId), flowItemToUpdate);
									flowItemToUpdate.UpdateField(LACTestFlowItem.__k_FlowId_ID);
									PredefinedFunctions.Where(PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(flowItemToUpdate, LACTestFlowItem.__k_FlowId_ID), new valueNode(flowId), 18), flowItemToUpdate);
									((Common)flowItemToUpdate).UpdateAll();

									LACTestFlowExecution flowExecutionToUpdate = new LACTestFlowExecution();
									flowExecutionToUpdate.UpdateStart();
									PredefinedFunctions.Where(new valueNode(newFlowId), flowExecutionToUpdate);
									flowExecutionToUpdate.UpdateField(LACTestFlowExecution.__k_FlowId_ID);
									PredefinedFunctions.Where(PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(flowExecutionToUpdate, LACTestFlowExecution.__k_FlowId_ID), new valueNode(flowId), 18), flowExecutionToUpdate);
									((Common)flowExecutionToUpdate).UpdateAll();

									LACTestExecution testExecutionToUpdate = new LACTestExecution();
									testExecutionToUpdate.UpdateStart();
									PredefinedFunctions.Where(new valueNode(newFlowId), testExecutionToUpdate);
									testExecutionToUpdate.UpdateField(LACTestExecution.__k_FlowId_ID);
									PredefinedFunctions.Where(PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(testExecutionToUpdate, LACTestExecution.__k_FlowId_ID), new valueNode(flowId), 18), testExecutionToUpdate);
									((Common)testExecutionToUpdate).UpdateAll();

									LACTestPlanLine testPlanLineToUpdate = new LACTestPlanLine();
									testPlanLineToUpdate.UpdateStart();
									PredefinedFunctions.Where(new valueNode(newFlowId), testPlanLineToUpdate);

									testPlanLineToUpdate.UpdateField(LACTestPlanLine.__k_TestFlowId_ID);
									binNode sameTestFlowNode = PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(testPlanLineToUpdate, LACTestPlanLine.__k_TestFlowId_ID), new valueNode(flowId), 18);
									// Plan lines are renamed only where their type is FlowTest, so
									// lines of other types that happen to hold the same value are
									// left alone.
									PredefinedFunctions.Where(PredefinedFunctions.newBinNode(sameTestFlowNode, PredefinedFunctions.newBinNode(PredefinedFunctions.newFieldExpr(testPlanLineToUpdate, LACTestPlanLine.__k_Type_ID), new valueNode((int)Dynamics.AX.Application.ExtensibleEnumValues.LACTestPlanLineType_Values.FlowTest), 18), 13), testPlanLineToUpdate);
									((Common)testPlanLineToUpdate).UpdateAll();

									PredefinedFunctions.ttscommit();
									object[] _params = new object[3];
									_params[0] = flowId;
									_params[1] = newFlowId;
									_params[2] = companyId;
									Global.info(PredefinedFunctions.strfmt(@"Duplicating flow renamed. Original Flow ID: %1, New flow Id: %2, Company: %3", _params));
								}
							}
						}
					}

					// Logged after both passes, even when neither set had entries.
					Global.info("Done");
				}
				finally
				{
					setPG.Dispose();
				}

				// Skipped if the body throws, because this sits outside the inner try; the
				// method-exit trace and scope cleanup below still run.
				if (mainPostHandler != default)
				{
					prePostArgs.setArg(@"_args", _args);
					prePostArgs.setCalledWhen(XppEventHandlerCalledWhen.Post);
					mainPostHandler(prePostArgs);
				}
			}
			finally
			{
				Microsoft.Dynamics.AX.XppExecutionTraces.Microsoft_Dynamics_AX_XppExecutionTraces.WriteEventXppMethodExit(@"xppSource://Source/LACCustomScript_LACTestFlowDuplicateFix\AxClass_LACCustomScript_LACTestFlowDuplicateFix.xpp", "Dynamics.AX.Application.LACCustomScript_LACTestFlowDuplicateFix::main", 133U);

				// The publisher scope is left only if it was actually entered, which keeps the
				// enter and leave calls balanced.
				if (scopePushed)
				{
					ManagedSessionState.LeavePublisherScope(@"class:LACCustomScript_LACTestFlowDuplicateFix.main", 109, "Lasernet");
				}
			}
		}

		/// <summary>
		/// Returns the stack for the given identifier, creating the dictionary and the stack on
		/// first use.
		/// </summary>
		private Stack<int> getIndexCounter(string sIdent)
		{
			if (indexCounters == null)
			{
				indexCounters = new Dictionary<string, Stack<int>>();
			}

			if (indexCounters.TryGetValue(sIdent, out Stack<int> indCounter))
			{
				return indCounter;
			}
			else
			{
				indCounter = new Stack<int>();
				indexCounters.Add(sIdent, indCounter);

				return indCounter;
			}
		}

		/// <summary>
		/// Expects getIndexCounter to have run first on this instance, because indexCounters stays
		/// null until then.
		/// </summary>
		private void removeIndexCounter(string sIdent)
		{
			indexCounters.Remove(sIdent);
		}

		/// <summary>
		/// Session-scoped chain index stack, stored under a key built from this type's handle and
		/// slot 1, so each session keeps its own stack.
		/// </summary>
		[global::System.Runtime.CompilerServices.SpecialName]
		public static Stack<int> getMainChainState()
		{
			return (Stack<int>)XppSessionStaticVariableHelper.GetObjectInSession(XppSessionStaticVariableHelper.GetKey(typeof(LACCustomScript_LACTestFlowDuplicateFix).TypeHandle.Value, 1));
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public static void setMainChainState(Stack<int> _par)
		{
			XppSessionStaticVariableHelper.SetObjectInSession(XppSessionStaticVariableHelper.GetKey(typeof(LACCustomScript_LACTestFlowDuplicateFix).TypeHandle.Value, 1), _par);
		}

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.RootHidden)]
		internal object __Extensions
		{
			get
			{
				return ExtensionClassDebugSupport.GetExtensionsOnObject(typeof(LACCustomScript_LACTestFlowDuplicateFix), this);
			}
		}

		public delegate void MainDelegate(Args _args);

		public class LACCustomScript_LACTestFlowDuplicateFixCoCHelper
		{
			/// <summary>
			/// Chain-of-command delegates for main, called in list order.
			/// </summary>
			public static List<LACCustomScript_LACTestFlowDuplicateFix.MainDelegate> mainList = new List<LACCustomScript_LACTestFlowDuplicateFix.MainDelegate>(4);

			[global::System.Diagnostics.DebuggerHidden]
			public static void callNextMain(LACCustomScript_LACTestFlowDuplicateFix instance, Args arg0)
			{
				Stack<int> chainState = LACCustomScript_LACTestFlowDuplicateFix.getMainChainState();

				// With no active chain state, for example when this is called outside main, it
				// goes straight to the script body.
				if (chainState != null && mainList != null && chainState.Count != 0)
				{
					var index = chainState.Peek();

					// Advances the stored index before calling the delegate, so that the
					// delegate's own call to callNextMain reaches the next entry. Example: with
					// two delegates, indices 0 and 1 run the delegates, and index 2 falls through
					// to mainOriginal.
					if (index < mainList.Count)
					{
						chainState.Pop();
						chainState.Push(index + 1);

						mainList[index](arg0);
					}
					else
					{
						LACCustomScript_LACTestFlowDuplicateFix.mainOriginal(arg0);
					}
				}
				else
				{
					LACCustomScript_LACTestFlowDuplicateFix.mainOriginal(arg0);
				}
			}
		}
	}
}
