/*
 * Wraps one database row: a key, a name and its Attributes, whose ValueChanged is forwarded as a
 * parameterless ValueChanged of the row. Typed reads and comparisons are chosen by the column's
 * stored SQL type name matched against NumTypes and DateTypes, so numeric text is parsed with the
 * invariant culture and date text with the current one. Dispose only detaches the forwarding
 * handler.
 */
using System;
using System.Globalization;

namespace PelveVo.SqlServer
{
	public class Object : IDisposable
	{
		#region Properties
		public string Key { get; set; }
		public string Name { get; set; }
		public Attributes Attributes { get; set; } = new Attributes();

		#endregion

		#region Events
		//event publikovat pokud se změní jakákoliv hodnota
		public event Action ValueChanged;
		#endregion

		#region Конструкторы
		public Object()
		{
			Attributes.ValueChanged += Hodnoty_ValueChanged;
		}
		#endregion

		#region Handling Events
		//prostě volá poos výše na formäče
		private void Hodnoty_ValueChanged(object sender, EventArgs e)
		{
			this.ValueChanged?.Invoke();
		}
		#endregion

		#region IComparable
		/// <summary>
		/// Enum.IsDefined on a string matches names case-sensitively, which works because
		/// SqlDataTypes holds lowercased names; the other object needs the same column, and both
		/// values must parse for numeric and date types.
		/// </summary>
		public int CompareTo(Object objekt, string colName)
		{
			if (Enum.IsDefined(typeof(NumTypes), this.Attributes.SqlDataTypes[colName]))
			{
				return float.Parse(this.Attributes[colName],CultureInfo.InvariantCulture).CompareTo(float.Parse(objekt.Attributes[colName], CultureInfo.InvariantCulture));
			}
			else if (Enum.IsDefined(typeof(DateTypes), this.Attributes.SqlDataTypes[colName]))
			{
				return DateTime.Parse(this.Attributes[colName]).CompareTo(DateTime.Parse(objekt.Attributes[colName]));
			}
			else
			{
				//default
				return this.Attributes[colName].CompareTo(objekt.Attributes[colName]);
			}
		}
		#endregion

		#region GetValue
		public T GetValue<T>(string attributeName)
		{
			// Dispatches on the lowercased short type name, so only double, DateTime and string
			// work; DateTime? has the name Nullable`1 and reaches the exception.
			string typName = typeof(T).Name.ToLower();
			switch (typName)
			{
				case "double":
					// A date column read as double yields its OLE Automation date, and a column of
					// any other type yields 0.
					if (Enum.IsDefined(typeof(NumTypes), this.Attributes.SqlDataTypes[attributeName]))
						return (T)Convert.ChangeType(double.Parse(this.Attributes[attributeName], CultureInfo.InvariantCulture), typeof(T));
					else if (Enum.IsDefined(typeof(DateTypes), this.Attributes.SqlDataTypes[attributeName]))
						return (T)Convert.ChangeType(DateTime.Parse(this.Attributes[attributeName]).ToOADate(), typeof(T));
					else
						return (T)Convert.ChangeType(0, typeof(T));

				case "datetime":
					// Empty text, and unparsable text in a column that is neither numeric nor
					// date, both return the OLE Automation base date instead of throwing.
					if (!string.IsNullOrEmpty(this.Attributes[attributeName]))
					{
						if (Enum.IsDefined(typeof(NumTypes), this.Attributes.SqlDataTypes[attributeName]))
							return (T)Convert.ChangeType(DateTime.FromOADate(double.Parse(this.Attributes[attributeName], CultureInfo.InvariantCulture)), typeof(T));
						else if (Enum.IsDefined(typeof(DateTypes), this.Attributes.SqlDataTypes[attributeName]))
							return (T)Convert.ChangeType(DateTime.Parse(this.Attributes[attributeName]), typeof(T));
						else
							try
							{
								return (T)Convert.ChangeType(DateTime.Parse(this.Attributes[attributeName]), typeof(T));
							}
							catch
							{
								return (T)Convert.ChangeType(DateTime.FromOADate(0), typeof(T));
							}
					}
					else
						return (T)Convert.ChangeType(DateTime.FromOADate(0), typeof(T));

				case "string":
					return (T)Convert.ChangeType(this.Attributes[attributeName], typeof(T));

				default:
					throw new Exception($"Method PelveVo.SqlServer.Object.GetValue<T> not implemented for type {typeof(T).Name}");
			}
		}
		#endregion

		/// <summary>
		/// Raises ValueChanged even though no attribute changed.
		/// </summary>
		public void Refresh()
		{
			this.ValueChanged?.Invoke();
		}


		#region
		public void Dispose()
		{
			Attributes.ValueChanged -= Hodnoty_ValueChanged;
		}
		#endregion
	}
}
