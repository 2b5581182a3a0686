/*
 * SQL type names that Object and Repository treat as numeric or date values.
 */
namespace PelveVo.SqlServer
{
	public enum NumTypes
	{
		//sqlserver
		@decimal,
		@float,
		@int,
		@real,
		money,
	}

	public enum DateTypes
	{
		datetime,
		datetime2,
		date
	}

}
