// Stand-in for the ERP host's X++ runtime: the kernel types, session state and predefined functions
// that the compiled script calls, written from its calls. Not the host's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Dynamics.Ax.Xpp
{
	public enum CompilerElementType
	{
		Class
	}

	public class CompilerTypeAttribute : Attribute
	{
		public CompilerTypeAttribute(CompilerElementType type)
		{
		}
	}

	public class XppObjectBase
	{
		public virtual int handle()
		{
			return 0;
		}
	}

	public class Args : XppObjectBase
	{
	}

	public enum XppEventHandlerCalledWhen
	{
		Pre,
		Post
	}

	public delegate void XppPrePostDelegate(XppPrePostArgs args);

	public class XppPrePostArgs
	{
		private readonly Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		internal XppEventHandlerCalledWhen calledWhen;

		public XppPrePostArgs(object caller)
		{
		}

		public void addArg(string name, object value)
		{
			args[name] = value;
		}

		public object getArg(string name)
		{
			return args[name];
		}

		public void setArg(string name, object value)
		{
			args[name] = value;
		}

		public void setCalledWhen(XppEventHandlerCalledWhen when)
		{
			calledWhen = when;
		}
	}

	public static class ReflectionCallHelper
	{
		public static void InitializeXppType(string name)
		{
		}
	}

	public static class ManagedSessionState
	{
		public static bool EnterPublisherScope(string scope, int id, string publisher)
		{
			return true;
		}

		public static void LeavePublisherScope(string scope, int id, string publisher)
		{
		}
	}

	public static class ExtensionClassDebugSupport
	{
		public static object GetExtensionsOnObject(Type type, object instance)
		{
			return null;
		}
	}

	public static class XppSessionStaticVariableHelper
	{
		private static readonly Dictionary<(long, int), object> session = new Dictionary<(long, int), object>();

		public static (long, int) GetKey(long typeHandle, int slot)
		{
			return (typeHandle, slot);
		}

		public static object GetObjectInSession((long, int) key)
		{
			return session.GetValueOrDefault(key);
		}

		public static void SetObjectInSession((long, int) key, object value)
		{
			session[key] = value;
		}
	}

	public class SetPrefixGuard : IDisposable
	{
		internal static readonly List<string> prefixes = new List<string>();
		private readonly int depth = prefixes.Count;

		public static SetPrefixGuard CreateSetPrefixGuard()
		{
			return new SetPrefixGuard();
		}

		public void PushPrefix(string text)
		{
			prefixes.Add(text);
		}

		public void Dispose()
		{
			prefixes.RemoveRange(depth, prefixes.Count - depth);
		}
	}

	public static class Global
	{
		public static string queryValue(object value)
		{
			return PredefinedFunctions.Text(value);
		}

		public static void info(string text)
		{
			// Writes to standard output with each pushed prefix followed by a tab. In X++, info
			// adds the message to the Infolog.
			Console.WriteLine(string.Concat(SetPrefixGuard.prefixes.Select(p => p + "\t")) + text);
		}
	}

	public static partial class PredefinedFunctions
	{
		private static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		// One id for each name, the same on every call; classes, tables and fields share the numbering.
		internal static int IdOf(string name)
		{
			if (!ids.TryGetValue(name, out int id))
			{
				id = ids.Count + 1;
				ids.Add(name, id);
			}
			return id;
		}

		internal static string Text(object value)
		{
			return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
		}

		public static int ClassName2Id(string name)
		{
			return IdOf("class " + name);
		}

		public static string GetNullString()
		{
			return "";
		}

		public static string strfmt(string format, object[] values)
		{
			return Regex.Replace(format, @"%(\d)", m => Text(values[int.Parse(m.Groups[1].Value) - 1]));
		}

		public static object[] ContainerPack(object value)
		{
			return new object[] { value };
		}

		public static void AddToContainer(object[] packed, int index, object[] container)
		{
			packed.CopyTo(container, index);
		}

		public static object qpeek(object[] container, int position)
		{
			return container[position - 1];
		}
	}

	public static class CastHelper
	{
		public static object[] ObjectToContainer(object value)
		{
			return (object[])value;
		}

		public static string ObjectToString(object value)
		{
			return (string)value;
		}
	}

	public static class TrueFalseHelper
	{
		public static bool TrueFalse(object value)
		{
			return value is int or long or decimal or double ? Convert.ToDecimal(value) != 0 : value != null;
		}
	}

	public static class GreaterThanHelper
	{
		public static bool GreaterThan(object left, object right)
		{
			return Convert.ToDecimal(left) > Convert.ToDecimal(right);
		}
	}

	public static class EdtHelper
	{
		// DataAreaId is the host's; any other extended data type is read from the application's
		// declaration of that name, a class with a StringSize constant.
		public static string GetEdtStringTruncated(string value, string edtName)
		{
			int size = edtName == "DataAreaId" ? 4 : (int)AppDomain.CurrentDomain.GetAssemblies()
				.Select(a => a.GetType("Dynamics.AX.Application." + edtName))
				.First(t => t != null)
				.GetField("StringSize").GetValue(null);
			return value.Length > size ? value.Substring(0, size) : value;
		}
	}
}

namespace Microsoft.Dynamics.AX.XppExecutionTraces
{
	public static class Microsoft_Dynamics_AX_XppExecutionTraces
	{
		public static void WriteEventXppMethodEnter(string source, string method, uint line)
		{
		}

		public static void WriteEventXppMethodExit(string source, string method, uint line)
		{
		}
	}
}
