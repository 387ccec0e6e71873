/*
 * Declares the application side of the tables the script works on. Each table class derives from
 * Common and holds static field ids, looked up once by table and field name. LACTestFlowId carries
 * the length that EdtHelper cuts new ids to.
 */
using Microsoft.Dynamics.Ax.Xpp;

namespace Dynamics.AX.Application
{
	// Extended data type: a flow Id is a string of 20 characters.
	public class LACTestFlowId
	{
		public const int StringSize = 20;
	}

	public class LACTestFlow : Common
	{
		/// <summary>
		/// IdOf ignores case and gives the same number for the same text, so this id equals the one
		/// Database.Load gives the Id column of a LACTestFlow row in a data file.
		/// </summary>
		public static readonly int __k_Id_ID = PredefinedFunctions.Fieldname2id(PredefinedFunctions.TableName2Id("LACTestFlow"), "Id");

		public string Id
		{
			get { return (string)getField(__k_Id_ID); }
			set { setField(__k_Id_ID, value); }
		}
	}

	public class LACTestFlowItem : Common
	{
		public static readonly int __k_FlowId_ID = PredefinedFunctions.Fieldname2id(PredefinedFunctions.TableName2Id("LACTestFlowItem"), "FlowId");
	}

	public class LACTestFlowExecution : Common
	{
		public static readonly int __k_FlowId_ID = PredefinedFunctions.Fieldname2id(PredefinedFunctions.TableName2Id("LACTestFlowExecution"), "FlowId");
	}

	public class LACTestExecution : Common
	{
		public static readonly int __k_FlowId_ID = PredefinedFunctions.Fieldname2id(PredefinedFunctions.TableName2Id("LACTestExecution"), "FlowId");
	}

	public class LACTestPlanLine : Common
	{
		public static readonly int __k_TestFlowId_ID = PredefinedFunctions.Fieldname2id(PredefinedFunctions.TableName2Id("LACTestPlanLine"), "TestFlowId");
		public static readonly int __k_Type_ID = PredefinedFunctions.Fieldname2id(PredefinedFunctions.TableName2Id("LACTestPlanLine"), "Type");
	}
}

namespace Dynamics.AX.Application.ExtensibleEnumValues
{
	public enum LACTestPlanLineType_Values
	{
		FlowTest = 1
	}
}
