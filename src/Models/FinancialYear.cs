using System.Collections.Generic;

namespace ProjectManager.Models;

public sealed class FinancialYear : EntityBase
{
	/// <summary>
	/// The year's label, e.g. "2026".
	/// </summary>
	public string Year { get; set; } = string.Empty;

	public List<FinancialPeriod> FinancialPeriods { get; } = [];
}
