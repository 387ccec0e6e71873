// Stand-in for the ERP host's database and the X++ runtime's statement calls (select, while select,
// delete_from, update_recordset, changecompany), kept in memory by company. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Dynamics.Ax.Xpp
{
	public class FieldList
	{
		internal readonly List<(int fieldId, int kind)> fields = new List<(int fieldId, int kind)>();

		public void Add(int fieldId, int kind)
		{
			fields.Add((fieldId, kind));
		}
	}

	public abstract class exprNode
	{
		internal abstract object Eval(Common row);
	}

	public class valueNode : exprNode
	{
		internal readonly object value;

		public valueNode(object value)
		{
			this.value = value;
		}

		internal override object Eval(Common row)
		{
			return value;
		}
	}

	public class fieldExpr : exprNode
	{
		private readonly int fieldId;

		internal fieldExpr(int fieldId)
		{
			this.fieldId = fieldId;
		}

		internal override object Eval(Common row)
		{
			return row.getField(fieldId);
		}
	}

	public class binNode : exprNode
	{
		private readonly exprNode left, right;
		private readonly int op;

		internal binNode(exprNode left, exprNode right, int op)
		{
			this.left = left;
			this.right = right;
			this.op = op;
		}

		internal override object Eval(Common row)
		{
			switch (op)
			{
				case 13: return (bool)left.Eval(row) && (bool)right.Eval(row);
				case 18: return ValueComparer.Instance.Compare(left.Eval(row), right.Eval(row)) == 0;
				case 19: return ValueComparer.Instance.Compare(left.Eval(row), right.Eval(row)) != 0;
				default: throw new NotSupportedException("Operator " + op);
			}
		}
	}

	public class Common
	{
		internal static readonly List<Common> rows = new List<Common>();
		internal static string company = "dat";
		internal static int ttsLevel;
		private static bool crossCompanyNext;

		internal readonly Dictionary<int, object> fields = new Dictionary<int, object>();
		internal readonly int tableId;
		private bool crossCompany, updating;
		private exprNode where;
		private FieldList aggregation, group;
		private object pendingValue;
		private Dictionary<int, object> updates;
		private List<Common> results;
		private int position;

		public long RecId { get; internal set; }
		public string dataAreaId { get; internal set; }

		public Common()
		{
			tableId = PredefinedFunctions.TableName2Id(GetType().Name);
		}

		internal Common(int tableId)
		{
			this.tableId = tableId;
		}

		public int __tablehandle()
		{
			return tableId;
		}

		protected internal object getField(int fieldId)
		{
			if (fieldId == PredefinedFunctions.Fieldname2id(tableId, "RecId"))
			{
				return RecId;
			}
			return fieldId == PredefinedFunctions.Fieldname2id(tableId, "DataAreaId") ? dataAreaId : fields.GetValueOrDefault(fieldId);
		}

		protected internal void setField(int fieldId, object value)
		{
			if (fieldId == PredefinedFunctions.Fieldname2id(tableId, "RecId"))
			{
				RecId = Convert.ToInt64(value);
			}
			else
			{
				fields[fieldId] = value;
			}
		}

		// The next statement sees the rows of every company.
		public static void CrossCompany(object[] companies, int unused)
		{
			// The companies argument is ignored in this stub. In X++, a crossCompany container
			// limits the next statement to the companies it lists.
			crossCompanyNext = true;
		}

		private void start()
		{
			crossCompany = crossCompanyNext;
			crossCompanyNext = false;
			updating = false;
			where = null;
			aggregation = group = null;
			updates = new Dictionary<int, object>();
			results = null;
			position = 0;
		}

		public void Find(int tableId)
		{
			start();
		}

		public void Search(int tableId)
		{
			start();
		}

		public void UpdateStart()
		{
			start();
			updating = true;
		}

		public void AggregationList(FieldList list)
		{
			aggregation = list;
		}

		public void Group(FieldList list)
		{
			group = list;
		}

		public void FirstOnly()
		{
		}

		// In update_recordset a bare value is the value of the field named next; any other
		// expression is the statement's condition.
		internal void Where(exprNode expression)
		{
			if (updating && expression is valueNode value)
			{
				pendingValue = value.value;
			}
			else
			{
				where = expression;
			}
		}

		public void UpdateField(int fieldId)
		{
			updates[fieldId] = pendingValue;
		}

		private bool matches(Common row)
		{
			return row.tableId == tableId
				&& (crossCompany || string.Equals(row.dataAreaId, company, StringComparison.OrdinalIgnoreCase))
				&& (where == null || (bool)where.Eval(row));
		}

		private List<Common> select()
		{
			List<Common> found = rows.Where(matches).ToList();
			if (group == null)
			{
				return found;
			}
			return found.GroupBy(r => string.Join(";", group.fields.Select(f => PredefinedFunctions.Text(r.getField(f.fieldId)))), StringComparer.OrdinalIgnoreCase)
				.Select(g =>
				{
					Common result = new Common(tableId);
					group.fields.ForEach(f => result.setField(f.fieldId, g.First().getField(f.fieldId)));
					aggregation.fields.Where(f => f.kind == 121).ToList().ForEach(f => result.setField(f.fieldId, (long)g.Count()));
					return result;
				}).ToList();
		}

		public bool NextRec()
		{
			results ??= select();
			bool found = position < results.Count;
			Common row = found ? results[position++] : new Common(tableId);
			fields.Clear();
			foreach (KeyValuePair<int, object> field in row.fields)
			{
				fields[field.Key] = field.Value;
			}
			RecId = row.RecId;
			dataAreaId = row.dataAreaId;
			return found;
		}

		public void EndFind()
		{
			NextRec();
		}

		public void DeleteAll()
		{
			// This stub removes the rows whether or not a ttsbegin is open, and UpdateAll likewise
			// does not check. X++ throws on a set-based delete or update outside a transaction.
			rows.RemoveAll(matches);
		}

		public void UpdateAll()
		{
			foreach (Common row in rows.Where(matches).ToList())
			{
				foreach (KeyValuePair<int, object> update in updates)
				{
					row.setField(update.Key, update.Value);
				}
			}
		}
	}

	public static partial class PredefinedFunctions
	{
		public static int TableName2Id(string name)
		{
			return IdOf("table " + name);
		}

		public static int Fieldname2id(int tableId, string name)
		{
			return IdOf(tableId + " " + name);
		}

		public static fieldExpr newFieldExpr(Common record, int fieldId)
		{
			return new fieldExpr(fieldId);
		}

		public static binNode newBinNode(exprNode left, exprNode right, int op)
		{
			return new binNode(left, right, op);
		}

		public static void Where(exprNode expression, Common record)
		{
			record.Where(expression);
		}

		public static IDisposable changecompany(string company)
		{
			CompanyScope scope = new CompanyScope();
			Common.company = company;
			return scope;
		}

		private class CompanyScope : IDisposable
		{
			private readonly string previous = Common.company;

			public void Dispose()
			{
				Common.company = previous;
			}
		}

		public static void ttsbegin()
		{
			// Only the nesting level is counted here, so changes take effect at once and nothing
			// is rolled back. In X++, ttsbegin opens a database transaction that the outermost
			// ttscommit commits.
			Common.ttsLevel++;
		}

		public static void ttscommit()
		{
			Common.ttsLevel--;
		}
	}

	// The host's part: fills the database from a data file's lines, one row a line as
	// Table;Company;Field=Value;..., and gives the rows back in the same form.
	public static class Database
	{
		private static readonly Dictionary<int, string> names = new Dictionary<int, string>();

		public static void Load(IEnumerable<string> lines)
		{
			Common.rows.Clear();
			foreach (string[] parts in lines.Where(l => l.Trim() != "").Select(l => l.Split(';')))
			{
				Common row = new Common(PredefinedFunctions.TableName2Id(parts[0])) { RecId = Common.rows.Count + 1, dataAreaId = parts[1] };
				names[row.tableId] = parts[0];
				foreach (string[] pair in parts.Skip(2).Select(p => p.Split('=', 2)))
				{
					int fieldId = PredefinedFunctions.Fieldname2id(row.tableId, pair[0]);
					names[fieldId] = pair[0];
					row.fields[fieldId] = pair[1];
				}
				Common.rows.Add(row);
			}
		}

		public static IEnumerable<string> Lines()
		{
			return Common.rows.Select(r => string.Join(";", new[] { names[r.tableId], r.dataAreaId }.Concat(r.fields.Select(f => names[f.Key] + "=" + PredefinedFunctions.Text(f.Value)))));
		}
	}
}
