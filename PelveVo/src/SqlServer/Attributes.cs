/*
 * Holds one row's column values as strings keyed by column name, together with the values as first
 * loaded, the values edited since, and each column's lowercased SQL type name. Rows are filled
 * through CreateItem without notification, while AddItem, ChangeItem, RemoveItem and Clear keep
 * the side dictionaries in step and then raise ValueChanged. ChangedItems only holds keys whose
 * current value differs from OriginalItems, and the save path relies on that.
 */
using System;
using System.Collections.Generic;

namespace PelveVo.SqlServer
{
	public class Attributes : Dictionary<string, string>
	{
		public Dictionary<string, string> OriginalItems { get; set; } = new Dictionary<string, string>();
		public Dictionary<string, string> ChangedItems { get; set; } = new Dictionary<string, string>();
		public Dictionary<string, string> SqlDataTypes { get; set; } = new Dictionary<string, string>();

		public Attributes()
		{
		}

		private Attributes(int capacity) : base(capacity)
		{
		}

		public event EventHandler ValueChanged;
		/// <summary>
		/// Ignores its arguments and always reports this instance with empty event args.
		/// </summary>
		public void OnValueChanged(object sender, EventArgs e)
		{
			EventHandler handler = ValueChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// A duplicate key throws from the first Add, before the side dictionaries are touched; no
		/// event is raised.
		/// </summary>
		public void CreateItem(string key, string value, string sqlDataType)
		{
			try
			{
				this.Add(key, value);
				OriginalItems.Add(key, value);
				this.SqlDataTypes.Add(key, sqlDataType.ToLower());
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public void AddItem(string key, string value, string sqlDataType)
		{
			try
			{
				this.Add(key, value);
				OriginalItems.Add(key, value);
				this.SqlDataTypes.Add(key, sqlDataType.ToLower());
				this.OnValueChanged(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		/// <summary>
		/// zkonroluje pokud je to hodnota jako v původním záznamu tak ji odstraní ze změněných a pokud je změněná, tak ji pouze aktualizuje.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void ChangeItem(string key, string value)
		{
			try
			{
				// The key must already be in OriginalItems, otherwise the lookup below throws
				// after the new value has been stored here.
				this[key] = value;

				//kontrola jestli jsou stejné originální a aktuální

				if (this.OriginalItems[key] == value)
				{
					//vyhodíme ze změněnch
					if (this.ChangedItems.ContainsKey(key))
					{
						this.ChangedItems.Remove(key);
					}
				}
				else
				{
					//nejdřív zkusím obnovit - vtomti případě když jsme tady
					if (this.ChangedItems.ContainsKey(key))
					{
						this.ChangedItems[key] = value;
					}
					else
					{
						this.ChangedItems.Add(key, value);
					}
				}
				this.OnValueChanged(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public void RemoveItem(string key)
		{
			try
			{
				this.Remove(key);
				this.OriginalItems.Remove(key);
				this.SqlDataTypes.Remove(key);
				if (ChangedItems.ContainsKey(key))
				{
					this.ChangedItems.Remove(key);
				}
				this.OnValueChanged(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Hides the base Clear, so calling Clear through a Dictionary reference empties only the
		/// values and raises no event.
		/// </summary>
		public new void Clear()
		{
			try
			{
				base.Clear();
				this.OriginalItems.Clear();
				this.SqlDataTypes.Clear();
				this.ChangedItems.Clear();
				
				this.OnValueChanged(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

	}
}
