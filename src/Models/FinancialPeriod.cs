using System;

namespace ProjectManager.Models;

public sealed class FinancialPeriod : EntityBase
{
	public FinancialYear Year { get; set; }

	/// <summary>
	/// The period code, e.g. "P01".
	/// </summary>
	public string Period { get; set; } = string.Empty;

	public DateTime StartDate { get; set; }

	public DateTime EndDate { get; set; }
}
